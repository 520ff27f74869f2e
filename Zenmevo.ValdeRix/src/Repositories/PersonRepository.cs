/*
 * Stores and reads person records through a shared PersonIO. For creation and the MOLI update, it
 * writes a person together with its roles, users and entity relations inside one transaction of
 * the injected DBContext. Reads and plain updates go straight to PersonIO. Create and
 * CreateAsincrono open a transaction only for a Person that carries at least one role, and
 * otherwise fall back to a single PersonIO insert. CreateMoli builds a fixed set of roles, a user
 * and relations for a new professional, and UpdateMOLI copies name, birth date and end-date
 * changes from a person to its agendable, professional, patient and user records. Each
 * transactional path calls SetTransaction on personIO after BeginTransaction, so the person write
 * joins the transaction just opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Util;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Repositories
{
    public class PersonRepository : ServiceWithDbContext
    {
        /// <summary>
        /// Created once in the constructor with the connection and the transaction the context held
        /// at that moment. Methods that open their own transaction rebind it through SetTransaction
        /// before using it.
        /// </summary>
        private readonly PersonIO personIO;
        /// <summary>
        /// Used only by UpdateMOLI, to parse an agendable's XML into its properties before they are
        /// edited.
        /// </summary>
        private readonly Mappers mappers = new Mappers();

        public PersonRepository(DBContext dBContext) : base(dBContext)
        {
            personIO = new PersonIO(dBContext.Connection, dBContext.Transaction);
        }

        public Person Get(string entityId)
        {
            // Plain lookup by EntityID. Unlike GetWithRolesAndRelations, no role conversion is
            // applied to the result.
            return personIO.Get(entityId);
        }

        public Person GetWithRolesAndRelations(string entityId, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false)
        {
            // The optional bounds and ignoreDate are turned into a RangoFechas. Create and
            // CreateAsincrono pass DateTime.Now for both bounds.
            var entity = personIO.GetWithRolesAndRelations(entityId, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate));
            if (entity != null)
            {
                // The loaded roles are cast to IEnumerable<PersonRole> and replaced by the output
                // of ConvertToRole. The cast throws InvalidCastException if Roles holds another
                // collection type. A null entity is returned unchanged.
                entity.Roles = PersonRoleService.ConvertToRole((IEnumerable<PersonRole>)entity.Roles);
            }
            return entity;
        }

        /// <summary>
        /// Creates a new person in the database with the information provided
        /// </summary>
        /// <param name="person">A Person object with the initial information to be created</param>
        public IPerson Create(Models.Entities.IPerson person, string user = null)
        {
            // A caller-supplied EntityID is kept. Otherwise a new GUID is used in its default
            // 36-character hyphenated form, uppercased with the invariant culture so the result
            // does not depend on the thread's culture.
            person.EntityID = person.EntityID ?? Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);
            // Only a Person with a non-null, non-empty Roles collection takes the transactional
            // path. Any other IPerson, or a Person with null or empty roles, falls through to the
            // single insert at the end.
            if (person is Person completePerson)
            {
                var roles = completePerson.Roles;
                if (roles != null && roles.Any())
                {
                    // Looks the id up with both date bounds set to now. If any record comes back,
                    // a BusinessException with Textos.PersonaYaExiste is thrown before a
                    // transaction is opened, so nothing has been written yet.
                    var personDB = GetWithRolesAndRelations(person.EntityID, DateTime.Now, DateTime.Now);

                    //Valido para que no duplique la persona
                    if (personDB != null)
                        throw new BusinessException(Textos.PersonaYaExiste);
                    //Valido para que no duplique los roles de la persona
                    if (personDB != null && personDB.Roles.Select(r => r.RoleID).Intersect(roles.Select(r => r.RoleID)).Any())
                        throw new BusinessException(Textos.RolesYaExistenPersona);

                    //Comienzo en la transaccion
                    _dbContext.BeginTransaction();
                    //Creo los IO necesarios
                    var personRoleIO = new EntityRoleIO<EntityRole>(_dbContext.Connection, _dbContext.Transaction);
                    var relationRoleIO = new EntityRelationIO(_dbContext.Connection, _dbContext.Transaction);
                    var mappers = new Mappers();
                    // Roles whose RoleID is Roles.Usuario are inserted through this repository's
                    // Users set instead of through personRoleIO.
                    var repository = new WebfeelRepository(_dbContext);

                    //Seteo la transaccion en el IO que voy a utilizar
                    personIO.SetTransaction(_dbContext.Transaction);
                    //Creo la persona y sus roles relacionados
                    var newPerson = personIO.Create(person, user);

                    //Genero los roles de la persona
                    foreach (var role in roles)
                    {
                        // Each role is given the new person's EntityID before its XML is built, it
                        // is converted and it is inserted.
                        role.EntityID = newPerson.EntityID;
                        // A null or empty ConsolidatedXml is generated from the role. A value the
                        // caller already set is kept as it is.
                        if (string.IsNullOrEmpty(role.ConsolidatedXml))
                        {
                            PersonRoleService.GenerateXML(role);
                        }
                        // The converted PersonRole is written only for roles that are not users.
                        // For Usuario, the original role object is inserted instead.
                        var resultado = PersonRoleService.ToPersonRole(role);
                        if (role.RoleID == (int)Roles.Usuario)
                        {
                            // Requires that any role with RoleID equal to Roles.Usuario is a
                            // Usuario instance. Otherwise the cast throws InvalidCastException.
                            var user_ = (Usuario)role;
                            // Waits synchronously on the asynchronous insert so this method keeps
                            // a synchronous signature. CreateAsincrono awaits the same call
                            // instead.
                            repository.Users.InsertAsync(user_).GetAwaiter().GetResult();
                        }
                        else
                        {
                            personRoleIO.Insert(resultado, user);
                        }
                        // Null Relations are skipped. Each relation gets the new person as
                        // EntityRelatedID, while its EntityID stays as the caller supplied it.
                        if (role.Relations != null)
                        {
                            //Genero las relaciones
                            foreach (var relationRole in role.Relations)
                            {
                                relationRole.EntityRelatedID = newPerson.EntityID;
                                relationRoleIO.Insert(relationRole);
                            }
                        }
                    }
                    // Commit happens only after the person, every role and every relation have
                    // been inserted. The fallback path below opens no transaction here.
                    _dbContext.CommitTransaction();
                    return newPerson;
                }
            }
            // Reached for non-Person inputs or for a Person without roles. PersonIO runs on
            // whatever transaction it currently holds.
            return personIO.Create(person, user);
        }

        /// <summary>
        /// Inserts only the Person row (EntityID, Names, SurNames), using the connection and
        /// transaction of the passed ctx rather than this repository's context. No GUID is
        /// generated, so the caller must supply entityId.
        /// </summary>
        public void CrearPersonaSinEntity(DBContext ctx, string entityId, string nombre, string apellido)
        {
            var insertSql = @"
			INSERT INTO [dbo].[Person] ([EntityID],[Names],[SurNames])
			VALUES (@EntityID,@Names,@SurNames)";

            // The values are sent as Dapper parameters bound to the named placeholders, not
            // concatenated into the SQL text.
            DapperIO.Execute(ctx.Connection, insertSql, new
            {
                EntityID = entityId,
                Names = nombre,
                SurNames = apellido,
            }, ctx.Transaction);
        }

        /// <summary>
        /// Creates a new person in the database with the information provided
        /// </summary>
        /// <param name="person">A Person object with the initial information to be created</param>
        public async System.Threading.Tasks.Task<IPerson> CreateAsincrono(Models.Entities.IPerson person, string user = null)
        {
            // Follows the same id rule, role check and transaction sequence as Create. Only the
            // user insert and the fallback differ.
            person.EntityID = person.EntityID ?? Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);
            if (person is Person completePerson)
            {
                var roles = completePerson.Roles;
                if (roles != null && roles.Any())
                {
                    // The duplicate check still runs synchronously, and it throws PersonaYaExiste
                    // before any transaction starts.
                    var personDB = GetWithRolesAndRelations(person.EntityID, DateTime.Now, DateTime.Now);

                    //Valido para que no duplique la persona
                    if (personDB != null)
                        throw new BusinessException(Textos.PersonaYaExiste);
                    //Valido para que no duplique los roles de la persona
                    if (personDB != null && personDB.Roles.Select(r => r.RoleID).Intersect(roles.Select(r => r.RoleID)).Any())
                        throw new BusinessException(Textos.RolesYaExistenPersona);

                    //Comienzo en la transaccion
                    _dbContext.BeginTransaction();
                    //Creo los IO necesarios
                    var personRoleIO = new EntityRoleIO<EntityRole>(_dbContext.Connection, _dbContext.Transaction);
                    var relationRoleIO = new EntityRelationIO(_dbContext.Connection, _dbContext.Transaction);
                    var mappers = new Mappers();
                    var repository = new WebfeelRepository(_dbContext);

                    //Seteo la transaccion en el IO que voy a utilizar
                    personIO.SetTransaction(_dbContext.Transaction);
                    //Creo la persona y sus roles relacionados
                    var newPerson = personIO.Create(person, user);

                    //Genero los roles de la persona
                    foreach (var role in roles)
                    {
                        role.EntityID = newPerson.EntityID;

                        if (string.IsNullOrEmpty(role.ConsolidatedXml))
                        {
                            PersonRoleService.GenerateXML(role);
                        }

                        var resultado = PersonRoleService.ToPersonRole(role);
                        if (role.RoleID == (int)Roles.Usuario)
                        {
                            var user_ = (Usuario)role;
                            // Awaited rather than waited on. The transaction opened above stays
                            // open across the await and is committed after the loop.
                            await repository.Users.InsertAsync(user_);
                        }
                        else
                        {
                            personRoleIO.Insert(resultado, user);
                        }
                        if (role.Relations != null)
                        {
                            //Genero las relaciones
                            foreach (var relationRole in role.Relations)
                            {
                                relationRole.EntityRelatedID = newPerson.EntityID;
                                relationRoleIO.Insert(relationRole);
                            }
                        }
                    }
                    _dbContext.CommitTransaction();
                    return newPerson;
                }
            }
            // The fallback uses PersonIO's asynchronous create, where Create calls the synchronous
            // one.
            return await personIO.CreateAsincrono(person, user);
        }

        /// <summary>
        /// Creates a person plus a fixed bundle: a professional role, a web user, an agendable role
        /// and six entity relations that tie the user and the agendable to entities configured in
        /// AppConfig. For a Person it returns an anonymous object with Name, Surname and the
        /// agendable's EntRoleID. Otherwise it returns the IPerson created by PersonIO, which is
        /// why the return type is object.
        /// </summary>
        public object CreateMoli(Models.Entities.IPerson person, string userWeb, string userMail, string prestadorCode = null, string matriculaNro = null, string matriculaType = null, string firma = null, string user = null)
        {
            person.EntityID = person.EntityID ?? Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);
            // Unlike Create, there is no duplicate check and the input's Roles are not read. Any
            // Person takes this path.
            if (person is Person)
            {
                //Comienzo en la transaccion
                _dbContext.BeginTransaction();
                //Creo los IO necesarios
                var personRoleIO = new EntityRoleIO<EntityRole>(_dbContext.Connection, _dbContext.Transaction);
                var relationRoleIO = new EntityRelationIO(_dbContext.Connection, _dbContext.Transaction);

                //Seteo la transaccion en el IO que voy a utilizar
                personIO.SetTransaction(_dbContext.Transaction);
                //Creo la persona y sus roles relacionados
                var newPerson = personIO.Create(person, user);

                //Genero el Profesional
                var matricula = new Models.Profesional()
                {
                    EntityID = newPerson.EntityID,
                    MatriculaNro = matriculaNro,
                    MatriculaTipo = string.IsNullOrEmpty(matriculaType) ? "1" : matriculaType,
                };
                // MatriculaTipo falls back to "1" when matriculaType is null or empty, and the
                // agendable below uses the same fallback. GenerateXML runs on the converted role,
                // not on matricula.
                var resultadoProfesional = PersonRoleService.ToPersonRole(matricula);
                if (string.IsNullOrEmpty(resultadoProfesional.ConsolidatedXml))
                {
                    PersonRoleService.GenerateXML(resultadoProfesional);
                }
                personRoleIO.Insert(resultadoProfesional, user);

                //Genero el Usuario
                var usuario = new Models.Usuario()
                {
                    EntityID = newPerson.EntityID,
                    Alias = userWeb,
                    Email = userMail,
                    Clave = "12345678",
                };

                // The hash is computed from the Clave set just above, so the user passed to
                // CrearUsuario already carries HashedPassword.
                usuario.HashedPassword = ValdeRix.Services.SecurityService.HashPassword(usuario.Clave);
                // UsuarioService is constructed with the same DBContext as this repository.
                var usuarioService = new UsuarioService(_dbContext);
                usuarioService.CrearUsuario(usuario);

                //Genero la relacion User -> Empresa Usuario_permiso_empresa
                var relation1 = new EntityRelation()
                {
                    EntityID = AppConfig.Instance?.MoliEntityId,
                    EntityRelatedID = newPerson.EntityID,
                    RolID = (int)Roles.Empresa,
                    RolRelatedID = 988,
                    RelationType = "Usuario_permiso_empresa",
                    XMLData = "<EntityRelation><ExternalID /></EntityRelation>",
                };
                // EntityID comes from AppConfig.Instance through null-conditional access, so it is
                // null when there is no config instance. The three user relations differ only in
                // RolID, RelationType and the configured entity they point to.
                relationRoleIO.Insert(relation1);

                //Genero la relacion User -> SEDE external_usuario
                var relation2 = new EntityRelation()
                {
                    EntityID = AppConfig.Instance?.MoliEntityId,
                    EntityRelatedID = newPerson.EntityID,
                    RolID = (int)Roles.SistemaExterno,
                    RolRelatedID = 988,
                    RelationType = "External_Usuario",
                    XMLData = "<EntityRelation><ExternalID /></EntityRelation>",
                };
                // This relation has the same shape as relation1, with RolID set to SistemaExterno
                // and RelationType set to External_Usuario.
                relationRoleIO.Insert(relation2);

                //Genero la relacion User -> O2k external_usuario
                var relation4 = new EntityRelation()
                {
                    EntityID = AppConfig.Instance?.O2KEntityId,
                    EntityRelatedID = newPerson.EntityID,
                    RolID = (int)Roles.SistemaExterno,
                    RolRelatedID = 988,
                    RelationType = "External_Usuario",
                    XMLData = "<EntityRelation><ExternalID /></EntityRelation>",
                };
                // Same as relation2 but points at the O2KEntityId entity instead of MoliEntityId.
                relationRoleIO.Insert(relation4);

                //Genero el Agendable
                var title = string.Equals(newPerson.Sexo, "M") ? "Dr. " + newPerson.Names : "Dra. " + newPerson.Names;
                // StampTitle depends on Sexo. Exactly "M" gives "Dr. " plus Names. Any other
                // value, null included, gives "Dra. "; for example Sexo "F" with Names N yields
                // "Dra. N".
                var agendable = new Models.Agendable()
                {
                    EntityID = newPerson.EntityID,
                    MatriculaTipo = string.IsNullOrEmpty(matriculaType) ? "1" : matriculaType,
                    MatriculaNro = matriculaNro,
                    StampSignature = firma,
                    StampName = "Medico",
                    StampTitle = title,
                    Photo = "ph",
                };
                var resultado = PersonRoleService.ToPersonRole(agendable);
                if (string.IsNullOrEmpty(resultado.ConsolidatedXml))
                {
                    PersonRoleService.GenerateXML(resultado);
                }
                // The EntRoleID of the returned row is what the method hands back as AgendableID.
                var agendableNuevo = personRoleIO.Insert(resultado, user);

                //Genero la relacion Agendable -> Empresa Resource_agendable
                var relation6 = new EntityRelation()
                {
                    EntityID = AppConfig.Instance?.MoliEntityId,
                    EntityRelatedID = newPerson.EntityID,
                    RolID = (int)Roles.Empresa,
                    RolRelatedID = (int)Roles.Agendable,
                    RelationType = "Sede_Agendable",
                };
                // Unlike the other relations, this one sets no XMLData.
                relationRoleIO.Insert(relation6);

                //Genero la relacion User -> SEDE external_agendable
                var relation7 = new EntityRelation()
                {
                    EntityID = AppConfig.Instance?.MoliEntityId,
                    EntityRelatedID = newPerson.EntityID,
                    RolID = (int)Roles.SistemaExterno,
                    RolRelatedID = (int)Roles.Agendable,
                    RelationType = "External_Agendable",
                    XMLData = "<EntityRelation><ExternalID>" + userWeb + "</ExternalID></EntityRelation>",
                };
                // Puts userWeb inside ExternalID by string concatenation. A null userWeb becomes
                // an empty string, giving <ExternalID></ExternalID>.
                relationRoleIO.Insert(relation7);

                //Genero la relacion User -> O2k external_agendable
                var relation8 = new EntityRelation()
                {
                    EntityID = AppConfig.Instance?.O2KEntityId,
                    EntityRelatedID = newPerson.EntityID,
                    RolID = (int)Roles.SistemaExterno,
                    RolRelatedID = (int)Roles.Agendable,
                    RelationType = "External_Agendable",
                    XMLData = "<EntityRelation><ExternalID>" + prestadorCode + "</ExternalID></EntityRelation>",
                };
                // Same as relation7 but for the O2K entity, with prestadorCode as ExternalID. A
                // null prestadorCode, its default, likewise yields an empty element.
                relationRoleIO.Insert(relation8);

                // A single commit covers the person, both roles, the user and all six relations.
                _dbContext.CommitTransaction();

                // The anonymous object exposes only names and the agendable id. Callers receive it
                // as object.
                return new { Name = newPerson.Names, Surname = newPerson.SurNames, AgendableID = agendableNuevo.EntRoleID };
            }

            // Non-Person inputs get only the PersonIO insert, with no roles, user or relations.
            return personIO.Create(person, user);
        }

        public IEnumerable<Person> GetAll(IEnumerable<int> roleIDs = null)
        {
            return personIO.GetAll(roleIDs);
        }

        public IEnumerable<Person> Search(string apellidos = null, string nombres = null, string sexo = null, DateTime? DOB = null, IEnumerable<int> roleIDs = null)
        {
            return personIO.Search(apellidos, nombres, sexo, DOB, roleIDs);
        }

        /// <summary>
        /// The paged overloads pass start, limit, sort and dir unchanged to PersonIO, which builds
        /// the PagedList.
        /// </summary>
        public PagedList<Person> GetAll(int start, int limit, IEnumerable<int> roleIDs = null, string sort = null, string dir = null)
        {
            return personIO.GetAll(start, limit, roleIDs, sort, dir);
        }

        public PagedList<Person> Search(int start, int limit, string apellidos = null, string nombres = null, string sexo = null, DateTime? DOB = null, IEnumerable<int> roleIDs = null, string sort = null, string dir = null, DateTime? DateFrom = null, DateTime? DateTo = null)
        {
            // DateFrom and DateTo are forwarded as given. Nothing here fills them with today's
            // date.
            return personIO.Search(start, limit, apellidos, nombres, sexo, DOB, roleIDs, sort, dir, DateFrom, DateTo);
        }


        public void Update(IPerson person)
        {
            // No transaction is opened here. PersonIO uses whatever transaction it currently
            // holds.
            personIO.Update(person);
        }

        /// <summary>
        /// Callers await the returned task to see its exceptions.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateMOLI(IPerson person, int agendableID, string telephone, string userMail, string matriculaNro = null, string matriculaType = null, string firma = null, string dateTo = "")
        {
            // A non-Person input does nothing and the task completes. For a Person, any exception
            // from the body rolls the transaction back and is rethrown to the awaiting caller.
            if (person is Person completePerson)
            {
                //Comienzo en la transaccion
                _dbContext.BeginTransaction();
                try
                {
                //Creo los IO necesarios
                var personRoleIO = new EntityRoleIO<EntityRole>(_dbContext.Connection, _dbContext.Transaction);
                var agendableIO = new AgendableIO(_dbContext.Connection, _dbContext.Transaction);
                var profesionalIO = new ProfesionalIO(_dbContext.Connection, _dbContext.Transaction);
                var usuarioIO = new UsuarioWebIO(_dbContext.Connection, _dbContext.Transaction);

                var userRepo = new UsersRepository(_dbContext);
                var pacienteRepo = new PatientRepository(_dbContext);
                var pacienteService = new PatientService(_dbContext);
                //Seteo la transaccion en el IO que voy a utilizar
                personIO.SetTransaction(_dbContext.Transaction);

                // The record to update is found through the agendable role with agendableID. The
                // incoming person's EntityID is never used for the lookup.
                var agendableE = personRoleIO.Get(agendableID, Enums.GetCampoDescripByType(typeof(Models.Agendable)));

                var person_ = personIO.Get(agendableE.EntityID);
                if (person_ != null)
                {
                    // Names and SurNames keep their stored values when the input is null or empty.
                    // DOB is copied unconditionally.
                    person_.Names = string.IsNullOrEmpty(person.Names) ? person_.Names : person.Names;
                    person_.SurNames = string.IsNullOrEmpty(person.SurNames) ? person_.SurNames : person.SurNames;
                    person_.DOB = person.DOB;
                    personIO.Update(person_);

                    // An empty dateTo leaves every DateTo unchanged. A non-empty value is parsed
                    // with DateTime.Parse for each record, so an unparsable string throws and the
                    // whole update is rolled back.
                    var flagDateTo = !string.IsNullOrEmpty(dateTo);

                    var agendable = agendableIO.Get(person_.EntityID, Roles.Agendable);
                    if (agendable != null)
                    {
                        // The XML is parsed into properties first, so the GenerateXML call below
                        // rebuilds it from the stored values plus these edits.
                        agendable = mappers.AgendableParseXML(agendable, true);
                        agendable.MatriculaTipo = string.IsNullOrEmpty(matriculaType) ? agendable.MatriculaTipo : matriculaType;
                        agendable.MatriculaNro = string.IsNullOrEmpty(matriculaNro) ? agendable.MatriculaNro : matriculaNro;
                        // With a non-empty type and number, the number also goes to the national
                        // field when the type is "1" or contains "N", and to the provincial field
                        // when the type is "2" or contains "P". For example, type "NP" sets both,
                        // while type "3" sets neither.
                        agendable.MatriculaNacionalNro = (!string.IsNullOrEmpty(matriculaType) && !string.IsNullOrEmpty(matriculaNro) && (matriculaType == "1" || matriculaType.Contains("N"))) ? matriculaNro : agendable.MatriculaNacionalNro;
                        agendable.MatriculaProvincialNro = (!string.IsNullOrEmpty(matriculaType) && !string.IsNullOrEmpty(matriculaNro) && (matriculaType == "2" || matriculaType.Contains("P"))) ? matriculaNro : agendable.MatriculaProvincialNro;

                        // The signature is replaced only by a value starting with "data:image/".
                        // Anything else keeps the stored one.
                        agendable.StampSignature = !string.IsNullOrEmpty(firma) && firma.StartsWith("data:image/") ? firma : agendable.StampSignature;
                        agendable.Names = person_.Names;
                        agendable.SurNames = person_.SurNames;
                        agendable.DOB = person_.DOB;
                        agendable.DateTo = flagDateTo ? DateTime.Parse(dateTo) : agendable.DateTo;

                        // The XML is regenerated after every edit so the stored XML matches the
                        // changed properties.
                        PersonRoleService.GenerateXML(agendable);

                        personRoleIO.Update(agendable);
                    }

                    // The professional role gets the same matrícula, name, DOB and DateTo rules
                    // but no national or provincial split and no signature.
                    var profesional = profesionalIO.Get(person_.EntityID, Roles.Profesional);
                    if (profesional != null)
                    {
                        profesional.MatriculaTipo = string.IsNullOrEmpty(matriculaType) ? profesional.MatriculaTipo : matriculaType;
                        profesional.MatriculaNro = string.IsNullOrEmpty(matriculaNro) ? profesional.MatriculaNro : matriculaNro;
                        profesional.Names = person_.Names;
                        profesional.SurNames = person_.SurNames;
                        profesional.DOB = person_.DOB;
                        profesional.DateTo = flagDateTo ? DateTime.Parse(dateTo) : profesional.DateTo;

                        PersonRoleService.GenerateXML(profesional);
                        personRoleIO.Update(profesional);
                    }

                    // The patient record also takes email and mobile phone when they are
                    // non-empty. It is saved through PatientService rather than an IO.
                    var pacienteO = pacienteRepo.GetByEntityID(person_.EntityID);
                    if (pacienteO != null)
                    {
                        pacienteO.Email = string.IsNullOrEmpty(userMail) ? pacienteO.Email : userMail;
                        pacienteO.TelefonoCelular = string.IsNullOrEmpty(telephone) ? pacienteO.TelefonoCelular : telephone;
                        pacienteO.Names = person_.Names;
                        pacienteO.SurNames = person_.SurNames;
                        pacienteO.DOB = person_.DOB;
                        pacienteO.DateTo = flagDateTo ? DateTime.Parse(dateTo) : pacienteO.DateTo;

                        pacienteService.Update(pacienteO);
                    }

                    // Only the first user returned for the entity is updated. Any others are left
                    // unchanged.
                    var userO = userRepo.GetByEntityID(person_.EntityID).FirstOrDefault();
                    if (userO != null)
                    {
                        userO.Names = person_.Names;
                        userO.SurNames = person_.SurNames;
                        userO.DOB = person_.DOB;
                        userO.DateTo = flagDateTo ? DateTime.Parse(dateTo) : userO.DateTo;

                        await userRepo.UpdateAsync(userO);
                    }
                }
                // The commit also runs when person_ is null, in which case nothing was written.
                _dbContext.CommitTransaction();
                }
                catch
                {
                    // The rollback happens before rethrowing, so the partial writes to person,
                    // roles, patient and user are discarded together.
                    _dbContext.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}

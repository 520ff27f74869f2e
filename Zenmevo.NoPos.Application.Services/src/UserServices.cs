/*
 * Reads a user's bindings through UserBindingsIO and folds the flat rows into a tree of firm,
 * practitioner, medical speciality and practice. It also registers a user with an agendable, a
 * professional, sites, a new firm and the relations between them, and it narrows query criteria to
 * the firms a user is bound to. Every method works on the one DBContext given to the constructor,
 * and the readers pass its current Connection and Transaction to UserBindingsIO.
 * RegisterProfesional begins a transaction on that context and commits it only after its last
 * insert.
 */
using Zenmevo.NoPos.Models;
using System.Threading.Tasks;
using Zenmevo.NoPos.Models.Operation;
using Zenmevo.ValdeRix.Repositories;
using static Zenmevo.Webfeel.Models.Enums;
using System.Collections.Generic;
using Zenmevo.NoPos.Models.Entities;
using Zenmevo.NoPos.Models.Persons;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel;
using UsuarioProfesionalDTO = Zenmevo.NoPos.Models.UsuarioProfesionalDTO;
using Person = Zenmevo.Webfeel.Models.Entities.Person;
using Empresa = Zenmevo.Webfeel.Models.Empresa;
using EntityRelation = Zenmevo.Webfeel.Models.EntityRelation;
using Profesional = Zenmevo.Webfeel.Models.Profesional;
using Zenmevo.ValdeRix;
using System;
using System.Linq;
using NoPos.IO.Calvitec;
using NoPos.IO.DTOs;
using DBContext = Zenmevo.ValdeRix.Services.DBContext;
using Roles = Zenmevo.Webfeel.Models.Enums.Roles;

namespace Zenmevo.NoPos.Application.Services
{
    public class UserServices
    {
        /// <summary>
        /// DBContext: Connection and transaction
        /// </summary>
        private readonly DBContext webfeelDBContext;

        /// <summary>
        /// The context is only stored here; this class neither opens nor disposes it.
        /// </summary>
        public UserServices(DBContext webfeelDBContext)
        {
            this.webfeelDBContext = webfeelDBContext;
        }

        /// <summary>
        /// Get a user bindings
        /// </summary>
        /// <param name="userID">ID user</param>
        /// <returns>bindings</returns>
        public async Task<IEnumerable<UserBindings>> GetUserBindingsAsync(int userID)
        {           
            // The two overloads differ only in the type of user ID handed to UserBindingsIO; both
            // send the returned rows through ProcesaUserBindings.
            var bindingsDTOs = await new UserBindingsIO(webfeelDBContext.Connection, webfeelDBContext.Transaction).GetUserBindingsAsync(userID).ConfigureAwait(false);
            return ProcesaUserBindings(bindingsDTOs);
        }

        /// <summary>
        /// Get a user bindings
        /// </summary>
        /// <param name="userID">ID user</param>
        /// <returns>bindings</returns>
        public async Task<IEnumerable<UserBindings>> GetUserBindingsAsync(string userID)
        {
            var bindingsDTOs = await new UserBindingsIO(webfeelDBContext.Connection, webfeelDBContext.Transaction).GetUserBindingsAsync(userID).ConfigureAwait(false);
            return ProcesaUserBindings(bindingsDTOs);
        }

        /// <summary>
        /// Groups rows by firm UID, then practitioner ID, then speciality ID, then practice UID,
        /// keeping first-seen order. For example, rows (E1,P1,S1,X1), (E1,P1,S1,X2) and
        /// (E1,P1,S2,no practice) give one binding for E1 with practitioner P1, who has speciality
        /// S1 with practices X1 and X2, and speciality S2 with none. Each lookup is a linear scan
        /// of the list built so far.
        /// </summary>
        private IEnumerable<UserBindings> ProcesaUserBindings(IEnumerable<UserBindingsDTO> DTOs)
        {
            // WebfeelRepository
            var wr = new WebfeelRepository(webfeelDBContext);

            var bindings = new List<UserBindings>();
            // Mapeo de DTO a Modelo

            foreach (var DTO in DTOs)
            {
                // Firms are matched on EmpEntityID, not on the role ID, and the Site is taken from
                // the first row seen for that firm only.
                UserBindings userBindings = bindings.FirstOrDefault(u => u.DefaultFirm.UID == DTO.EmpEntityID);
                if (userBindings == null)
                {
                    // EmpEntRoleID.Value throws if a row has no firm role ID. AdditionalFirms is
                    // always left empty by this mapper.
                    userBindings = new UserBindings()
                    {
                        DefaultFirm = new Firm()
                        {
                            ID = DTO.EmpEntRoleID.Value,
                            UID = DTO.EmpEntityID,
                            Description = DTO.EmpDescription,
                        },
                        AdditionalFirms = new List<Firm>(),
                        Practitioners = new List<Practitioner>(),
                        Site = DTO.SedeEntRoleID == null ? null : new Site()
                        {
                            ID = DTO.SedeEntRoleID.Value,
                            UID = DTO.SedeEntityID,
                            Description = DTO.SedeDescription,
                        }
                    };
                    bindings.Add(userBindings);
                }

                // A row without a practitioner still creates its firm entry above, so a firm can
                // come back with an empty Practitioners list.
                if (DTO.ProfEntRoleID != null) // Mapeando el profesional
                {
                    // Practitioners are matched on role ID, unlike firms, which are matched on
                    // UID.
                    Practitioner practitioner = userBindings.Practitioners.FirstOrDefault(p => p.ID == DTO.ProfEntRoleID);
                    if (practitioner == null)
                    {
                        // The casts to List in the Adds below work because each collection is
                        // created as a List in these initialisers.
                        practitioner = new Practitioner()
                        {
                            ID = DTO.ProfEntRoleID.Value,
                            UID = DTO.ProfEntityID,
                            Surnames = DTO.ProfSurNames,
                            Names = DTO.ProfNames,
                            DOB = DTO.ProfDOB,
                            Gender = DTO.ProfSex,
                            MedicalSpecialities = new List<MedicalSpeciality>()
                        };
                        ((List<Practitioner>)userBindings.Practitioners).Add(practitioner);
                    }

                    // Speciality data is read only under a practitioner, so a speciality on a row
                    // with no practitioner is ignored.
                    if (DTO.EspecialidadEntRoleID != null) // Mapeando la especialidad
                    {
                        var especialidad = practitioner.MedicalSpecialities.FirstOrDefault(e => e.ID == DTO.EspecialidadEntRoleID);
                        if(especialidad == null)
                        {
                            especialidad = new MedicalSpeciality()
                            {
                                ID = DTO.EspecialidadEntRoleID.Value,
                                UID = DTO.EspecialidadEntityID,
                                Description = DTO.EspecialidadDescription,
                                AssociatedPractices = new List<MedicalPractice>()
                            };
                            ((List<MedicalSpeciality>)practitioner.MedicalSpecialities).Add(especialidad);
                        }

                        // Practices carry no role ID here and are deduplicated by UID alone.
                        if(DTO.PrestacionEntityID != null)
                        {
                            var prestacion = especialidad.AssociatedPractices.FirstOrDefault(p => p.UID == DTO.PrestacionEntityID);
                            if(prestacion == null)
                            {
                                prestacion = new MedicalPractice
                                {
                                    UID = DTO.PrestacionEntityID,
                                    Description = DTO.PrestacionDescription
                                };
                                ((List<MedicalPractice>)especialidad.AssociatedPractices).Add(prestacion);
                            }
                        }
                    }
                }
            }
            // An empty input gives an empty list.
            return bindings;
        }

        /// <summary>
        /// Registro de un nuevo usuario con su configuración mínima disponible.
        /// Registra un profesional para el Usuario en el Sistema.
        /// Establece sus sedes de trabajo.
        /// </summary>
        public UsuarioProfesionalDTO RegisterProfesional(UsuarioProfesionalDTO usuarioDTO)
        {
            // Sanitize

            if (usuarioDTO == null)
            {
                throw new ArgumentNullException(nameof(usuarioDTO));
            }

            // Agendable and Especialidades are required; the exception is thrown without a
            // message.
            if (usuarioDTO.Agendable == null || usuarioDTO.Especialidades == null)
            {
                throw new ArgumentException();
            }

            // Procesamiento

            webfeelDBContext.BeginTransaction();

            // Both helpers are built on the same context, so their writes fall inside the
            // transaction begun above.
            UsuarioService usuarioService = new UsuarioService(webfeelDBContext);
            WebfeelRepository webfeelRepository = new WebfeelRepository(webfeelDBContext);

            // ------- Usuario --------
            usuarioDTO.Usuario.EntityID = usuarioDTO.Usuario.EntityID ?? Guid.NewGuid().ToString();
            // Missing IDs are generated up front so that the Person rows, the inserts and the
            // relations below all use the same value. The caller sees the generated values,
            // because the DTO itself is changed and returned.
            usuarioDTO.Agendable.EntityID = usuarioDTO.Agendable.EntityID ?? Guid.NewGuid().ToString();

            // Persona
            if (webfeelRepository.Persons.Get(usuarioDTO.Usuario.EntityID) == null)
            {
                // A Person is created only when none exists for that ID; an existing one is not
                // updated.
                webfeelRepository.Persons.Create(new Person
                {
                    EntityID = usuarioDTO.Usuario.EntityID,
                    SurNames = usuarioDTO.Usuario.SurNames,
                    Names = usuarioDTO.Usuario.Names,
                    DOB = usuarioDTO.Usuario.DOB,
                    Sexo = usuarioDTO.Usuario.Sexo
                });
            }

            // An existing alias skips user creation, and the relations below are written for the
            // EntityID of the user that already holds that alias.
            var usuarioExistente = usuarioDTO.Usuario == null ? null : usuarioService.GetUserThenWebUserByAlias(usuarioDTO.Usuario.Alias);
            if (usuarioDTO.Usuario != null && usuarioExistente == null)
            {
                // The object returned by CrearUsuario replaces Usuario, so its values are what the
                // caller gets back.
                usuarioDTO.Usuario = usuarioService.CrearUsuario(usuarioDTO.Usuario);
            }
            else if (usuarioExistente != null)
            {
                usuarioDTO.Usuario.EntityID = usuarioExistente.EntityID;
            }

            // Persona
            if (webfeelRepository.Persons.Get(usuarioDTO.Agendable.EntityID) == null)
            {
                // When Agendable and Usuario share an EntityID, this check finds the Person
                // created above and no second one is made.
                webfeelRepository.Persons.Create(new Person
                {
                    EntityID = usuarioDTO.Agendable.EntityID,
                    SurNames = usuarioDTO.Agendable.SurNames,
                    Names = usuarioDTO.Agendable.Names,
                    DOB = usuarioDTO.Agendable.DOB,
                    Sexo = usuarioDTO.Agendable.Sexo
                });
            } 

            // ------ Agendable --------
            if (webfeelRepository.Agendables.Get(usuarioDTO.Agendable.EntityID, Roles.Agendable) != null) //ya está este agendable?
            {
                // Throwing here or at the next check leaves CommitTransaction unreached. Both
                // checks run before any agendable, professional, site or firm row is written.
                throw new BusinessException(Textos.AgendableYaExiste);
            }
            if (webfeelRepository.Profesionales.Get(usuarioDTO.Agendable.EntityID, Roles.Profesional) != null) //está este profesional creado?
            {
                throw new BusinessException(Textos.ProfesionalYaExiste);
            }
            webfeelRepository.Agendables.Insert(usuarioDTO.Agendable); //sino... inserto Agendable
            // The professional is derived from the agendable and keeps its EntityID. Wait() blocks
            // on the async insert, so a failure surfaces as an AggregateException.
            webfeelRepository.Profesionales.InsertAsync(Profesional.NewFromAgendable(usuarioDTO.Agendable)).Wait();//....y un Profesional
            // Only sites with EntRoleID 0 are inserted as new; any other value is treated as an
            // existing site. For example, sites with EntRoleIDs 0 and 12 insert one site, but both
            // get an InstanciaSede relation further down.
            foreach (var s in usuarioDTO.Sedes.Where(s => s.EntRoleID == 0))
            {
                // The ID is set before the insert so that the relation written later for this site
                // refers to the same value.
                s.EntityID = s.EntityID ?? Guid.NewGuid().ToString();
                webfeelRepository.Sedes.Insert(s);
            }

            // ------ Empresa -------
            var empresa = new Empresa { EntityID = Guid.NewGuid().ToString(), Description = usuarioDTO.Agendable.FullName };
            // Each call creates a new firm with a fresh GUID, described by the agendable's full
            // name.
            webfeelRepository.Empresas.Insert(empresa);

            // ----- EntityRelations ------

            /*Sedes (Empresa)*/
            webfeelRepository.EntityRelations.Insert(new EntityRelation
            {
                EntityID = empresa.EntityID,
                RolID = (int)Roles.Empresa,
                EntityRelatedID = usuarioDTO.Agendable.EntityID,
                RolRelatedID = (int)Roles.Agendable,
                RelationType = RelationTypes.SedeAgendable
            }); //.. sede/empresa
            // The same agendable EntityID is related to the firm twice, once in the Agendable role
            // and once in the Profesional role.
            webfeelRepository.EntityRelations.Insert(new EntityRelation
            {
                EntityID = empresa.EntityID,
                RolID = (int)Roles.Empresa,
                EntityRelatedID = usuarioDTO.Agendable.EntityID,
                RolRelatedID = (int)Roles.Profesional,
                RelationType = RelationTypes.SedeProfesional
            }); //.. sede/empresa
            // The user-to-firm permission relation is written only when a Usuario is present.
            if (usuarioDTO.Usuario != null)
            {
                webfeelRepository.EntityRelations.Insert(new EntityRelation
                {
                    EntityID = empresa.EntityID,
                    RolID = (int)Roles.Empresa,
                    EntityRelatedID = usuarioDTO.Usuario.EntityID,
                    RolRelatedID = (int)Roles.Usuario,
                    RelationType = RelationTypes.UsuarioPermisoEmpresa
                }); // usuario/empresa
            }
            // Every site in Sedes, new or already existing, is linked to the new firm.
            foreach (var s in usuarioDTO.Sedes)
            {
                webfeelRepository.EntityRelations.Insert(new EntityRelation
                {
                    EntityID = empresa.EntityID,
                    RolID = (int)Roles.Empresa,
                    EntityRelatedID = s.EntityID,
                    RolRelatedID = (int)Roles.Sede,
                    RelationType = RelationTypes.InstanciaSede
                });
            }

            /*Especialidades (Profesional)*/
            foreach (var e in usuarioDTO.Especialidades)
            {
                // Specialities are not created here; each is only related by its EntityID to the
                // agendable in the Profesional role.
                webfeelRepository.EntityRelations.Insert(new EntityRelation
                {
                    EntityID = usuarioDTO.Agendable.EntityID,
                    RolID = (int)Roles.Profesional,
                    EntityRelatedID = e.EntityID,
                    RolRelatedID = (int)Roles.Especialidad,
                    RelationType = RelationTypes.ProfesionalEspecialidad
                });
            }

            // The commit runs only when every step above has finished without an exception.
            webfeelDBContext.CommitTransaction();

            // The returned DTO is the same instance that was passed in, now carrying the generated
            // IDs.
            return usuarioDTO;
        }

        /// <summary>
        /// Without a UserID, the same criteria instance is returned unchanged. With one, a new
        /// instance is returned that copies only UserID, DateFrom and DateTo and sets ProviderIDs;
        /// any other property of the input is not carried over.
        /// </summary>
        public async Task<QueryCriteria> AdjustQueryCriteriaByUser(QueryCriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException(nameof(criteria));
            }

            if (criteria.UserID != null)
            {
                // Each row with a positive firm role ID yields one entry, so a firm repeated
                // across several rows appears more than once in the list.
                var providerIDs = from DTO in
                                      (await new UserBindingsIO(webfeelDBContext.Connection, webfeelDBContext.Transaction)
                                          .GetUserBindingsAsync(criteria.UserID).ConfigureAwait(false))
                                  where DTO.EmpEntRoleID > 0
                                  select DTO.EmpEntRoleID.Value;
                // A positive ProviderID keeps only the matching bound firm. For example, with
                // bindings 4 and 7, ProviderID 7 gives [7], while ProviderID 9 gives an empty list
                // rather than the full one.
                if (criteria.ProviderID > 0)
                {
                    providerIDs = providerIDs.Where(p => p == criteria.ProviderID);
                }

                return new QueryCriteria
                {
                    UserID = criteria.UserID,
                    DateFrom = criteria.DateFrom,
                    DateTo = criteria.DateTo,
                    ProviderIDs = providerIDs.ToList()
                };
            }
            else
            {
                // Criteria without a user is passed back as given, with ProviderID and ProviderIDs
                // untouched.
                return criteria;
            }
        }
    }
}

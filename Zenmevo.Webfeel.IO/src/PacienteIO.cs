/*
 * Finds, loads and creates patient records for the patient roles. Each search method builds one or
 * more subqueries that return an EntityID and a rank. It joins them with UNION and hands them to
 * GetWhere. GetWhere wraps them in a single projection of the person, the patient role, the latest
 * personal-data act, and the linked coverage and plan. The constructor decides once whether the
 * generic-key table exists, and that flag steers document searches toward either the key table or
 * XML values inside acts. Patients found only through the XML search get keys written. Separate
 * queries list patients in batches for key maintenance and give a paged search by name.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Data;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.IO;
using Newtonsoft.Json;
using Dapper;
using System.Dynamic;
using System.Xml.XPath;
using System.Data.SqlClient;
using Zenmevo.Webfeel.IO.Infrastructure;

namespace Zenmevo.Webfeel.IO
{
    /// <summary>
    /// All SQL runs on the connection and optional transaction held by the base class, so reads and
    /// inserts made through one instance share that transaction.
    /// </summary>
    public class PacienteIO : PersonRoleIO<Paciente>
    {
        /// <summary>
        /// Supplies the ActTypeID of personal-data acts and the XPath expressions used to read
        /// document, coverage, plan, contact and affiliate values out of Act.XMLData.
        /// </summary>
        protected private DatosPersonalesXmlPaths _datosPersonalesXmlPaths;
        /// <summary>
        /// True when the generic-key table was found at construction. It is never refreshed, so a
        /// table created later is not seen by this instance.
        /// </summary>
        protected private bool hayGenericKeys;
        /// <summary>
        /// Writes the generic keys that record a patient's document once the patient has been found
        /// through the legacy XML search.
        /// </summary>
        protected private GenericKeyIO _genericKeyIO;
        
        /// <summary>
        /// Creating an instance runs a table lookup against the database, so construction needs an
        /// open, usable connection.
        /// </summary>
        public PacienteIO(IDbConnection connection, DatosPersonalesXmlPaths datosPersonalesXmlPaths, IDbTransaction transaction = null) : base(connection, transaction)
        {
            this._datosPersonalesXmlPaths = datosPersonalesXmlPaths;
            var tableIO = new TableIO(_connection, _transaction);
            this._genericKeyIO = new GenericKeyIO(_connection, _transaction);
            var tableGenericKeys = tableIO.GetTable(GenericKeyIO._tableName, "dbo");
            // GetTable returns a number; any value above zero is taken to mean the generic-key
            // table exists in the dbo schema.
            this.hayGenericKeys = tableGenericKeys > 0;
        }
        
        /// <summary>
        /// Resolves the role ID to its EntityID and then loads every patient row of that person
        /// through GetWhere.
        /// </summary>
        public Paciente GetConDatosPers(int EntRoleID) {
            var sql = $@"select EntityID, 0 as [rank] from EntityRole pac where pac.EntRoleID = {EntRoleID}";

            // Single() throws when the person has no matching patient row, and also when the join
            // in GetWhere yields more than one row, for example when the person holds two patient
            // roles.
            return GetWhere(sql, new { ActTypeID = _datosPersonalesXmlPaths.ActTypeID }).Single();
        }
        
        /// <summary>
        /// The role IDs are placed directly into the IN list. The row limit equals the number of
        /// IDs, so each role contributes at most about one row.
        /// </summary>
        public IEnumerable<Paciente> GetConDatosPers(IEnumerable<int> EntRoleIDs, bool castEntroleString = false) {
            var sql = $@"select EntityID, 0 as [rank] from EntityRole pac where pac.EntRoleID in ({string.Join(",", EntRoleIDs)})";
            return GetWhere(sql, new { ActTypeID = _datosPersonalesXmlPaths.ActTypeID , EntRoleIDs = EntRoleIDs}, EntRoleIDs.Count(), true, castEntroleString);
        }
        
        /// <summary>
        /// Loads one patient by EntityID, limited to the two patient roles.
        /// </summary>
        public Paciente GetConDatosPers(string EntityID) {
            var sql = $@"select EntityID, 0 as [rank] from EntityRole pac where pac.EntityID = @EntityID and pac.RoleID in ({(int)Roles.Paciente},{(int)Roles.PacienteTemporario})";

            // SingleOrDefault returns null when nothing matches and throws if more than one row
            // comes back, even though up to 1000 rows are allowed by TOP.
            return GetWhere(sql, new { ActTypeID = _datosPersonalesXmlPaths.ActTypeID , EntityID = EntityID}, 1000, true).SingleOrDefault();
        }
        
        /// <summary>
        /// Loads several patients by EntityID after cleaning the input list.
        /// </summary>
        public IEnumerable<Paciente> GetConDatosPers(IEnumerable<string> EntityIDs, bool castEntroleString = false) {
            // A null sequence becomes an empty list, and blank and repeated IDs are dropped. For
            // example, ["A", " ", "A", "B"] becomes ["A", "B"], which gives a TOP of 2.
            var ids = EntityIDs
                ?.Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList()
                ?? new List<string>();
            
            // With no usable IDs the method returns without touching the database; otherwise the
            // IN list below would be empty.
            if (ids.Count == 0) {
                return Enumerable.Empty<Paciente>();
            }

            // Dapper expands the list parameter @EntityIDs into one parameter per element, so the
            // IDs are sent as parameters rather than as literal text.
            var sql = $@"select EntityID, 0 as [rank] from EntityRole pac where pac.EntityID in @EntityIDs and pac.RoleID in ({(int)Roles.Paciente},{(int)Roles.PacienteTemporario})";
            return GetWhere(sql, new { ActTypeID = _datosPersonalesXmlPaths.ActTypeID , EntityIDs = ids}, ids.Count, true, castEntroleString);
        }
        
        /// <summary>
        /// Combines a full-text name match with a document-number match from the personal-data act.
        /// A patient is returned when either one matches, because the parts are joined with UNION.
        /// </summary>
        public IEnumerable<Paciente> Search(string fullName, string documento, int cantidad = 1_000, bool busquedaConjuntiva = false, string sexo = null) {
            // The name subquery returns FreeTextTable's own rank, capped at cantidad rows. The
            // Name parameter gets a trailing "%", so "Perez" is sent as "Perez%".
            var sqlAnd = (!string.IsNullOrEmpty(fullName) ? $"Select [Key] as EntityId, [Rank] From FreeTextTable(person, fulltextsearch, @Name, {cantidad})" : "");
            if (!string.IsNullOrEmpty(documento))
            {
                // UNION is inserted only when the name subquery is already present, so a
                // document-only search starts directly with the act subquery.
                sqlAnd += (!string.IsNullOrEmpty(fullName) ? " Union " : "");
                sqlAnd += SelectFromAct("/ACT/DadosPessoais/NumDoc", "@Value");
            }
            if (sqlAnd.Length == 0)
            {
                return Enumerable.Empty<Paciente>();
            }
            // Since useFullTextSearch is true, GetWhere joins the union, keeps the highest rank
            // for each EntityID, and orders by that rank.
            return GetWhere(sqlAnd, new { ActTypeID = _datosPersonalesXmlPaths.ActTypeID , Name = fullName+"%", Value = documento}, cantidad, true);
        }
        
        /// <summary>
        /// Searches by a list of documents. Each document adds its own subquery with its own
        /// numbered parameters, so one query checks all of them together.
        /// </summary>
        public IEnumerable<Paciente> Search(IEnumerable<GenericIdentifier> documentos, int cantidad = 1_000) {
            var sqlsDocumentoExtra = new List<string>();
            
            // An ExpandoObject is used because the parameter names depend on the document count.
            // The IDictionary view allows names such as Key0 and Value1 to be added at run time.
            dynamic parameters = new ExpandoObject();
            parameters.ActTypeID = _datosPersonalesXmlPaths.ActTypeID;
            var valoresParametros = (IDictionary<string, object>)parameters;

            if (documentos != null)
            {
                var indice = 0;
                foreach (var documento in documentos)
                {
                    if (this.hayGenericKeys)
                    {
                        // A document without a type becomes the LIKE pattern "Documento.%", which
                        // matches a key of any document type with the same value.
                        var key = documento.Type != null ? $"Documento.{documento.Type}" : "Documento.%";
                        var val = documento.Value;
                        
                        // Each generic-key match gets rank 1000. For two documents the SQL uses
                        // @Key0/@Value0 and @Key1/@Value1, matching the dictionary entries set
                        // below.
                        sqlsDocumentoExtra.Add($@"
select EntityID, 1000 as [Rank] from EntityRole ergk inner join GenericKeys gk on ergk.EntRoleID = gk.TargetId and gk.TargetType = 'EntityRole' and ergk.RoleID in (10,11)
and gk.[Key] LIKE @Key{indice} and gk.[Value] = @Value{indice}
");
                        valoresParametros[$"Key{indice}"] = key;
                        valoresParametros[$"Value{indice}"] = val;
                    }
                    else
                    {
                        // Without the key table, the number is compared at the configured
                        // document-number path of the latest personal-data act. The type path is
                        // added only when a type was given.
                        var tipo = documento.Type;
                        var nro = documento.Value;
                        valoresParametros[$"NroDoc{indice}"] = nro;
                        
                        if (documento.Type != null)
                        {
                            valoresParametros[$"TipoDoc{indice}"] = tipo;
                            sqlsDocumentoExtra.Add(SelectFromAct(this._datosPersonalesXmlPaths.NroDoc, $"@NroDoc{indice}", this._datosPersonalesXmlPaths.TipoDoc, $"@TipoDoc{indice}"));
                        }
                        else
                        {
                            sqlsDocumentoExtra.Add(SelectFromAct(this._datosPersonalesXmlPaths.NroDoc, $"@NroDoc{indice}"));
                        }
                    }
                    indice++;
                }

            }
            
            // A null or empty document list returns no patients instead of running GetWhere with
            // an empty subquery.
            if (sqlsDocumentoExtra.Count == 0)
            {
                return Enumerable.Empty<Paciente>();
            }
            
            // UNION across the per-document subqueries means a patient matching any one of the
            // documents is returned.
            return GetWhere(string.Join(" UNION ", sqlsDocumentoExtra), parameters, cantidad);
        }
        
        /// <summary>
        /// Main patient search. It chooses the generic-key path or the legacy XML path from the
        /// flag and the filters requested.
        /// </summary>
        public IEnumerable<Paciente> Search(string fullName = null, GenericIdentifier id = null, CoberturaPaciente cobertura = null, int? idCita = null, int cantidad = 1_000, bool useFullTextSearch = true, bool castEntroleString = false, bool busquedaConjuntiva = false, string sexo = null, DateTime? fechaNacimiento = null) 
        {
            // With generic keys available, the legacy XML search runs only when a document value
            // was given and the key table found nobody. The patients found that way get keys
            // written, so the next search finds them through the key table. The key search has
            // no conjunctive mode and no sex or birth date filter, so those go to the legacy search.
            if (this.hayGenericKeys && !busquedaConjuntiva && string.IsNullOrEmpty(sexo) && !fechaNacimiento.HasValue)
            {
                var r = SearchGenericKeys(fullName, id, cobertura, idCita, cantidad, useFullTextSearch, castEntroleString);
                
                if (!r.Any() 
                    && (id != null && !string.IsNullOrEmpty(id.Value)) )  // si estoy buscando por doc y no encontré nada con GenericKeys busco en el legacy a ver si hay pacientes que aún no fueron migrados
                {
                    var resultLegacy =  SearchLegacy(fullName, id, cobertura, idCita, cantidad, useFullTextSearch, castEntroleString);
                    if (resultLegacy.Any())
                    {
                        // The legacy hits are returned, not the empty key result. Writing their
                        // keys lets a later search find them through the generic-key table.
                        MigratePatientsToGenericKeys(resultLegacy, id);
                        return resultLegacy;
                    }
                }
                return r;
            }
            else
            {
                return SearchLegacy(fullName, id, cobertura, idCita, cantidad, useFullTextSearch, castEntroleString, busquedaConjuntiva, sexo, fechaNacimiento);
            }
        }

        /// <summary>
        /// Writes one "Documento.&lt;type&gt;" key per patient, holding the searched document value
        /// and targeting the patient's EntityRole row. When no type was given, the key is stored as
        /// "Documento.DNI".
        /// </summary>
        private void MigratePatientsToGenericKeys(IEnumerable<Paciente> pacientes, GenericIdentifier id)
        {
            foreach (var p in pacientes)
            {
                var key = id.Type != null ? $"Documento.{id.Type}" : "Documento.DNI";
                // SQL Server errors 2627 and 2601 are unique-constraint and unique-index
                // violations. Ignoring them lets an existing key be skipped while the loop moves
                // on to the remaining patients.
                try
                {
                    _genericKeyIO
                        .Insert(new GenericKey() { DBTargetType = "EntityRole", Key= key, Value = id.Value, TargetType = GenericKey.GenericKeyTargetType.EntityRole, TargetId = p.EntRoleID.ToString(), DateFrom = DateTime.Now, DateTo = null });
                }
                catch (SqlException e) when (e.Number == 2627 || e.Number == 2601)      //Ya existe la key o clave duplicada    / Violación índice duplicado
                {}
            }
        }
        
        /// <summary>
        /// Search that reads documents from the generic-key table and reads coverage and
        /// appointments from acts and appointments. The subqueries are joined with UNION, so any
        /// single match returns the patient.
        /// </summary>
        private IEnumerable<Paciente> SearchGenericKeys(string fullName = null, GenericIdentifier id = null, CoberturaPaciente cobertura = null, int? idCita = null, int cantidad = 1_000, bool useFullTextSearch = true, bool castEntroleString = false)
        {
            // At least one of name, document value, coverage or appointment must be given,
            // otherwise a BusinessException is thrown before any SQL is built.
            if (string.IsNullOrEmpty(fullName) && id?.Value == null && cobertura == null && idCita == null)
            {
                throw new BusinessException(ErroresInternos.SeDebeEspecificarParametroBusqueda);
            }
            
            var sqlsAnd = new List<string>();
            
            dynamic parameters = new ExpandoObject();
            parameters.ActTypeID = _datosPersonalesXmlPaths.ActTypeID;

            if (!string.IsNullOrEmpty(fullName) ) {
                sqlsAnd.Add($"Select [Key] as EntityId, [Rank] From FreeTextTable(person, fulltextsearch, @Name, {cantidad})");
                parameters.Name = fullName+"%";
            } else {
                // Without a name, full-text mode is forced on. The other mode of GetWhere filters
                // on @Name, which would not be set in that case.
                useFullTextSearch = true;
            }
            if (id != null) {
                sqlsAnd.Add($@"
select EntityID, 1000 as [Rank] from EntityRole ergk inner join {GenericKeyIO._tableName} gk on ergk.EntRoleID = gk.TargetId and gk.TargetType = 'EntityRole' and ergk.RoleID in (10,11)
and gk.[Key] LIKE @TipoDoc and gk.[Value] = @NroDoc and (gk.DateTo IS NULL OR gk.DateTo > GETDATE())
");
                // The same key rule as the multi-document search applies: an untyped document
                // matches keys of any type. Only keys with no DateTo, or a DateTo in the future,
                // count.
                parameters.TipoDoc = id.Type != null ? $"Documento.{id.Type}" : "Documento.%";
                parameters.NroDoc = id.Value;
            }
            if (cobertura != null) {
	            // With a payer ID, the coverage path is compared and, when an affiliate number
	            // exists, the affiliate path is compared too. Without a payer ID, only the
	            // affiliate number is compared.
	            if (cobertura.FinanciadorID != null) {
					sqlsAnd.Add(cobertura.NroAfiliado != null ? SelectFromAct(this._datosPersonalesXmlPaths.Afiliado, "@Afiliado", this._datosPersonalesXmlPaths.Cobertura, "@Cobertura") : SelectFromAct(this._datosPersonalesXmlPaths.Cobertura, "@Cobertura"));
					// The invariant culture keeps the payer ID's text form free of
					// culture-specific formatting, since it is compared to a string read from the
					// XML.
					parameters.Cobertura = cobertura.FinanciadorID?.ToString(System.Globalization.CultureInfo.InvariantCulture);
					parameters.Afiliado = cobertura.NroAfiliado;
				} else { 
					sqlsAnd.Add(SelectFromAct(this._datosPersonalesXmlPaths.Afiliado, "@Afiliado"));
					parameters.Afiliado = cobertura.NroAfiliado;
				}
            }
            if (idCita.HasValue) {
                // An appointment match has rank 5000, the highest used here, so GetWhere lists it
                // before name, act and key matches.
                sqlsAnd.Add($"Select pac.EntityId, 5000 [Rank] From Citas inner join EntityRole pac on Citas.PAC_PACIENTE_NUM = pac.EntRoleID and pac.RoleID in (10, 11) WHERE ID_CITA_NUM = @idCita");
                parameters.idCita = idCita;
            }

            // A null idCita leaves the idCita parameter unset, and that is fine because its
            // subquery is only added when a value is present.
            return GetWhere(string.Join(" UNION ", sqlsAnd), parameters, cantidad, useFullTextSearch, castEntroleString);
        }
        
        /// <summary>
        /// Search over the XML in personal-data acts and over Person columns. It optionally needs
        /// every filter to match instead of any one of them.
        /// </summary>
        private IEnumerable<Paciente> SearchLegacy(string fullName = null, GenericIdentifier id = null, CoberturaPaciente cobertura = null, int? idCita = null, int cantidad = 1_000, bool useFullTextSearch = true, bool castEntroleString = false, bool busquedaConjuntiva = false, string sexo = null, DateTime? fechaNacimiento = null)
        {
            // Sex and birth date do not count here. A search given only those two is rejected at
            // this point, before the filter counter is ever used.
            if (string.IsNullOrEmpty(fullName) && id?.Value == null && cobertura == null && idCita == null)
            {
                throw new BusinessException(ErroresInternos.SeDebeEspecificarParametroBusqueda);
            }

            var sqlsAnd = new List<string>();
            
            dynamic parameters = new ExpandoObject();
            parameters.ActTypeID = _datosPersonalesXmlPaths.ActTypeID;
            // Counts how many subqueries were added. In conjunctive mode this number becomes the
            // exact match count each patient must reach.
            var filtrosUsados = 0;

            if (!string.IsNullOrEmpty(fullName) ) {
                filtrosUsados++;
                if (busquedaConjuntiva)
                {
                    // En búsqueda conjuntiva el literal "null" significa ausencia.
                    var partes = fullName.Split('-');
                    // The name is read as "surname-name". For example, "Gomez-Ana" gives Apellido
                    // "Gomez" and Nombre "Ana", while "null-Ana" searches by first name only.
                    var apellido = partes.Length > 0 ? partes[0] : null;
                    var nombre = partes.Length > 1 ? partes[1] : null;

                    if (string.Equals(apellido, "null", StringComparison.OrdinalIgnoreCase))
                    {
                        apellido = null;
                    }

                    if (string.Equals(nombre, "null", StringComparison.OrdinalIgnoreCase))
                    {
                        nombre = null;
                    }

                    parameters.Apellido = apellido;
                    parameters.Nombre = nombre;

                    var condicionesPerson = new List<string>();
                    if (!string.IsNullOrWhiteSpace(apellido))
                    {
                        condicionesPerson.Add("p.SurNames COLLATE Latin1_General_CI_AI LIKE '%' + @Apellido + '%'");
                        parameters.Apellido = apellido;
                    }

                    if (!string.IsNullOrWhiteSpace(nombre))
                    {
                        condicionesPerson.Add("p.Names COLLATE Latin1_General_CI_AI LIKE '%' + @Nombre + '%'");
                        parameters.Nombre = nombre;
                    }

                    // When both parts are empty or "null", the condition "1 = 1" matches every
                    // person, so the name filter adds no restriction.
                    var whereClause = condicionesPerson.Count > 0 ? string.Join(" AND ", condicionesPerson) : "1 = 1";
                    sqlsAnd.Add($@"
                        SELECT p.EntityID, 5000 AS [Rank]
                        FROM Person p
                        WHERE {whereClause}
                    ");
                }
                else
                {
                    parameters.Name = fullName+"%";
                    sqlsAnd.Add($@"
                        SELECT [Key] AS EntityId, [Rank]
                        FROM FreeTextTable(person, fulltextsearch, @Name, {cantidad})
                    ");
                }
            } else {
                // Forced for the same reason as in the key search: the non-full-text mode of
                // GetWhere needs @Name.
                useFullTextSearch = true;
            }

            if (fechaNacimiento.HasValue)
            {
                filtrosUsados++;
                // The time part is dropped, and both sides are cast to date in SQL. Only rows
                // whose DOB text SQL Server accepts as a date are compared.
                parameters.DOB = fechaNacimiento.Value.Date;
                sqlsAnd.Add($@"
                    SELECT p.EntityID, 5000 AS [Rank]
                    FROM Person p
                    WHERE ISDATE(p.DOB) = 1
                      AND CAST(p.DOB AS date) = CAST(@DOB AS date)
                ");
            }

            if (id != null) {
                filtrosUsados++;
                // The type parameter is only used when a type was given. Otherwise only the
                // document number at the configured path is compared.
                if (id.Type != null) {
                    sqlsAnd.Add(SelectFromAct(this._datosPersonalesXmlPaths.NroDoc, "@NroDoc", this._datosPersonalesXmlPaths.TipoDoc, "@TipoDoc"));
                } else {
                    sqlsAnd.Add(SelectFromAct(this._datosPersonalesXmlPaths.NroDoc, "@NroDoc"));
                }

                parameters.TipoDoc = id.Type;
                parameters.NroDoc = id.Value;
            }

            if (cobertura != null) {
                filtrosUsados++;
                if (cobertura.FinanciadorID != null) {
                    sqlsAnd.Add(cobertura.NroAfiliado != null ? SelectFromAct(this._datosPersonalesXmlPaths.Afiliado, "@Afiliado", this._datosPersonalesXmlPaths.Cobertura, "@Cobertura") : SelectFromAct(this._datosPersonalesXmlPaths.Cobertura, "@Cobertura"));
                    parameters.Cobertura = cobertura.FinanciadorID?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    parameters.Afiliado = cobertura.NroAfiliado;
                } else { 
                    sqlsAnd.Add(SelectFromAct(this._datosPersonalesXmlPaths.Afiliado, "@Afiliado"));
                    parameters.Afiliado = cobertura.NroAfiliado;
                }
            }

            if (idCita.HasValue) {
                filtrosUsados++;
                sqlsAnd.Add($@"
                    SELECT pac.EntityId, 5000 [Rank]
                    FROM Citas
                    INNER JOIN EntityRole pac
                        ON Citas.PAC_PACIENTE_NUM = pac.EntRoleID
                       AND pac.RoleID IN (10, 11)
                    WHERE ID_CITA_NUM = @idCita
                ");
                parameters.idCita = idCita;
            }

            if (!string.IsNullOrEmpty(sexo)) {
                filtrosUsados++;
                parameters.Sexo = sexo;
                sqlsAnd.Add($@"
                    SELECT p.EntityID, 5000 AS [Rank]
                    FROM Person p
                    WHERE (p.Sex = @Sexo OR p.Sex IS NULL)
                ");
            }

            // Reached only if the first check passed, so in practice at least one of name,
            // document, coverage or appointment is counted.
            if (filtrosUsados == 0)
            {
                throw new BusinessException(ErroresInternos.SeDebeEspecificarParametroBusqueda);
            }

            string sqlQuery;
            // With one filter, the conjunctive and plain forms give the same result, so the
            // grouping is built only when two or more filters exist.
            if (busquedaConjuntiva && filtrosUsados > 1)
            {
                // UNION ALL keeps one row per subquery hit so they can be counted. With name and
                // birth date (count 2), a person found by both subqueries has two rows and is
                // kept, while a person found by only one is dropped.
                var unionQuery = string.Join(" UNION ALL ", sqlsAnd);
                sqlQuery = $@"
                    SELECT EntityId, MAX([Rank]) AS [Rank]
                    FROM (
                        {unionQuery}
                    ) q
                    GROUP BY EntityId
                    HAVING COUNT(*) = {filtrosUsados}
                ";
            }
            else
            {
                // Plain UNION: a patient matching any one filter is returned.
                sqlQuery = string.Join(" UNION ", sqlsAnd);
            }
            
            return GetWhere(sqlQuery, parameters, cantidad, useFullTextSearch, castEntroleString);
        }

        /// <summary>
        /// Limits the external-ID lookup to the two patient roles.
        /// </summary>
        public IEnumerable<Paciente> SearchByExternalID(string ExternalID, string EmpresaID)
        {
            return SearchByExternalID(new List<Roles>() { Roles.Paciente, Roles.PacienteTemporario }, ExternalID, EmpresaID);
        }
        
        /// <summary>
        /// Finds patients whose latest personal-data act holds the given value at the
        /// /ACT/DadosPessoais/NumDoc path.
        /// </summary>
        public IEnumerable<Paciente> SearchByActData(string value, string xPath)
        {
            var parameters = new { 
                ActTypeID = _datosPersonalesXmlPaths.ActTypeID,
                xPath,
                NumDoc = value
            };

            return GetWhere(SelectFromAct("/ACT/DadosPessoais/NumDoc", "@NumDoc"), parameters);
        }
        
        /// <summary>
        /// Turns a subquery of EntityID and rank into full patient rows, then runs the query
        /// through DapperIO with a 60-second timeout.
        /// </summary>
        private IEnumerable<Paciente> GetWhere(string select, object param, int cantidad = 1_000, bool useFullTextSearch = true, bool castEntroleString = false) {
            // The full-text mode keeps cantidad as the limit. The other mode caps it at 100, so
            // 500 gives 100 and 50 stays 50.
            var topCount = useFullTextSearch ? cantidad : (cantidad < 100 ? cantidad : 100);
            // Dates that SQL Server cannot parse come back as 1800-01-01, so DOB is never null.
            // The three contact columns are NULL when their XPath is blank.
            var sql = $"Select top {topCount}" + @"
    Person.EntityID         EntityID,
    Person.Names            Names,
    Person.SurNames         SurNames,
    CASE WHEN ISDATE(Person.dob) = 1 THEN CAST(Person.dob AS datetime) ELSE CAST('1800-01-01' AS datetime) END AS DOB,
    Person.Sex              Sexo,
    EntityRole.EntRoleID    EntRoleID,
    EntityRole.RoleID,
    EntityRole.ConsolidatedXML,
    Act.LastUpdateDT        FechaActoDatos,
    Act.ActID,
    Act.XMLData,
    os.EntRoleID            OSERID,
    dbo.valores('DENOMINACION', os.ConsolidatedXML) OSDescrip,
    pla.EntRoleID           PlanERID,
    dbo.valores('DESCRIPCION', pla.ConsolidatedXML) PlanDescrip, " + @"
    " + (!string.IsNullOrWhiteSpace(_datosPersonalesXmlPaths.Mail) ? $"Act.XMLData.value('({_datosPersonalesXmlPaths.Mail})[1]', 'nvarchar(max)') " : "NULL") + @" AS Email, 
    " + (!string.IsNullOrWhiteSpace(_datosPersonalesXmlPaths.TelefonoCelular) ? $"Act.XMLData.value('({_datosPersonalesXmlPaths.TelefonoCelular})[1]', 'nvarchar(30)') " : "NULL") + @" AS TelefonoCelular, 
    " + (!string.IsNullOrWhiteSpace(_datosPersonalesXmlPaths.TelefonoPart) ? $"Act.XMLData.value('({_datosPersonalesXmlPaths.TelefonoPart})[1]', 'nvarchar(30)') " : "NULL") + @" AS TelefonoParticular
" + $@"FROM Person
INNER JOIN EntityRole
    ON EntityRole.EntityID = Person.EntityID
   AND EntityRole.RoleID IN (10,11)

OUTER APPLY
(
    SELECT TOP (1)
        a.ActID,
        a.ActSequenceID,
        a.LastUpdateDT,
        a.XMLData,
        a.XMLData.value('({this._datosPersonalesXmlPaths.Cobertura})[1]', 'nvarchar(30)') AS ObraSocialID,
        a.XMLData.value('({this._datosPersonalesXmlPaths.Planes})[1]', 'nvarchar(30)') AS PlanID
    FROM Participation p
    JOIN Act a
        ON a.ActID = p.ActID
       AND a.ActTypeID = @ActTypeID
    WHERE
        p.EntRoleID = EntityRole.EntRoleID
        AND p.ParticipationType IN (10,11)
    ORDER BY a.ActSequenceID DESC
) Act
";
            // TRY_CONVERT turns non-numeric coverage or plan IDs into NULL, so those rows just
            // lack coverage data. A direct comparison against the int key would raise a conversion
            // error on such values.
            sql += castEntroleString ? @"
LEFT JOIN EntityRole os  ON os.EntRoleID = TRY_CONVERT(INT, Act.ObraSocialID)
LEFT JOIN EntityRole pla ON pla.EntRoleID = TRY_CONVERT(INT, Act.PlanID)" : @"
LEFT JOIN EntityRole os  ON os.EntRoleID = Act.ObraSocialID
LEFT JOIN EntityRole pla ON pla.EntRoleID = Act.PlanID";

            // In full-text mode the caller's subquery is grouped by EntityID with its highest
            // rank, then ordered by rank and name. In the other mode the rows come from a LIKE on
            // Person.fulltextsearch against @Name.
            var where = useFullTextSearch 
                ? @"
                    Inner Join (" + $@"
	                    Select EntityID, Max([Rank]) [Rank]
		                    From (
                    {select}
	                    )
	                    g Group By EntityID
                    ) PersonFiltered on PersonFiltered.EntityId = Person.EntityId
                    Order By Rank desc, SurNames, Names"
                : @"
                    WHERE
	                    Person.fulltextsearch LIKE '%' + @Name";


            sql += where;
            
            // Every subquery handed in here must expose columns named EntityID and Rank, because
            // the grouping wrapper refers to both.
            return DapperIO.Query<Paciente>(_connection, sql, param, _transaction, timeout: 60);
        }
        
        /// <summary>
        /// Builds a subquery that finds patients by an XML value, and optionally a second one, in
        /// their personal-data acts, ranked 2000. nombreParam and extraParam must name parameters
        /// the caller supplies.
        /// </summary>
        protected static string SelectFromAct(string xPath, string nombreParam, string extraXPath = null, string extraParam = null) {
            // FreeTextTable first narrows the acts to at most 1000 full-text candidates, and then
            // the exact XPath value is compared as nvarchar(30). The final condition keeps a
            // patient only if the matching act is that patient's newest personal-data act, so
            // values found only in older acts do not match. {=ActTypeID} is Dapper literal
            // replacement, so ActTypeID must be in the parameter object.
            return $@"
Select er.EntityId, 2000 as Rank
  From EntityRole er
Inner Join (
	-- Me quedo con el último acto que tenga el valor buscado
	Select EntRoleID, Max(ActSearch.ActSequenceId) [ActSequenceId] 
		From Participation
Inner Join (
			Select a.ActID, a.ActSequenceId from Act a
		Inner Join FreeTextTable(Act, xmldata, {nombreParam}, 1000)
					on a.ActSequenceID = [Key]
				Where a.XMLData.value('({xPath})[1]', 'nvarchar(30)') = {nombreParam}
				{(extraXPath != null && extraParam != null ? $"AND a.XMLData.value('({extraXPath})[1]', 'nvarchar(30)') = {extraParam}" : "")}
				  And a.ActTypeID = {{=ActTypeID}}
	) ActSearch on ActSearch.ActId = Participation.ActId
	Where Participation.ParticipationType in (10,11)
	Group By EntRoleID
) x on x.EntRoleID = er.EntRoleID
Where er.RoleID in (10,11)
-- Nos aseguramos que el acto encontrado es el último de cada paciente
  And x.[ActSequenceId] in (
	Select Max(ActSequenceId)
	  From Act
Inner Join Participation on Act.ActID = Participation.ActID
  Where Participation.EntRoleID = x.EntRoleID
	   And Participation.ParticipationType in (10, 11)
	   And Act.ActTypeID = {{=ActTypeID}}
)";
        }

        /// <summary>
        /// Inserts a patient role for an existing person, with all optional columns null, and
        /// returns a Paciente carrying only the new role ID and the EntityID.
        /// </summary>
        public Paciente InsertPatient(string EntityID, Roles RoleID)
        {
            string sql = @"
INSERT INTO [dbo].[EntityRole]
           ([EntityID],[RoleID],[ConsolidatedXML],[Order],[dateFrom],[dateTo])
     VALUES
           (@EntityID, @RoleID, NULL, NULL, NULL, NULL)

SELECT CAST(SCOPE_IDENTITY() as int)";

            // SCOPE_IDENTITY returns the identity generated by the INSERT in the same batch, and
            // this is read as the new EntRoleID.
            var id = DapperIO.QuerySingle<int>(_connection, sql, new {EntityID = EntityID, RoleID = RoleID}, _transaction);
            return new Paciente(RoleID) { EntRoleID = id, EntityID = EntityID };
        }
        
        /// <summary>
        /// Lists patients whose latest personal-data act has a document type and number but no
        /// matching "Documento.&lt;type&gt;" generic key. The result size is capped by cantidad.
        /// </summary>
        public IEnumerable<Paciente> GetPacientesSinGenericKeyOK(string xPathTipoDoc, string xPathNroDoc, int cantidad, bool comparaValor = true)
        {
            // With comparaValor, a key only counts as matching if its value equals the trimmed
            // document number. Without it, any key of that type hides the patient.
            var sqlAndsValor = comparaValor ? $"and [Value] = ltrim(rtrim(Act.XMLData.value('({xPathNroDoc}/text())[1]', 'varchar(100)')))" : "";
            // The latest act is picked by the highest ActSequenceId. Rows with a blank type, a
            // number of "0", or no number node are skipped.
            var sql = $@"
select 
top {cantidad}
 Person.EntityID         EntityID
  , Person.Names	        Names
  , Person.SurNames         SurNames
  , case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
  , Person.Sex		        Sexo
  , pac.EntRoleID	EntRoleID
  , pac.RoleID
  , Act.LastUpdateDT		FechaActoDatos
  , Act.ActID               ActID
  , Act.XMLData
--  , os.EntRoleID			OSERID
--  , dbo.valores('DENOMINACION', os.ConsolidatedXML)		OSDescrip
--  , pla.EntRoleID		PlanERID
--  , dbo.valores('DESCRIPCION', pla.ConsolidatedXML)		PlanDescrip
-- ,Act.XMLData.value('({xPathTipoDoc}/text())[1]', 'varchar(100)') TipoDoc
-- ,Act.XMLData.value('({xPathNroDoc}/text())[1]', 'varchar(100)') NumDoc

from EntityRole pac
inner Join (
	Select Participation.EntRoleID, Max(ActSequenceId) ActSequenceId
	  From Participation
	Inner Join Act 
        on Act.ActID = Participation.ActID
	 Where Act.ActTypeID = {{=ActTypeID}}
       And Participation.ParticipationType in (10, 11)
	 Group By Participation.EntRoleID
) LastActSequence on LastActSequence.EntRoleID = pac.EntRoleID
inner Join Act on Act.ActSequenceID = LastActSequence.ActSequenceId
inner join Person on pac.entityid = person.entityid

where pac.roleid in (10,11)
and ltrim(rtrim(Act.XMLData.value('({xPathTipoDoc}/text())[1]', 'varchar(100)'))) <> '' 
and ltrim(rtrim(Act.XMLData.value('({xPathNroDoc}/text())[1]', 'varchar(100)'))) <> '0'
and ltrim(rtrim(Act.XMLData.value('({xPathNroDoc}/text())[1]', 'varchar(100)'))) is not null
and not exists (
	select 1 from generickeys 
	where targettype='EntityRole' and targetid = pac.entroleid
	and [Key] = 'Documento.' + Act.XMLData.value('({xPathTipoDoc}/text())[1]', 'varchar(100)')
	{sqlAndsValor}
	)";

            // The 240-second timeout allows for XPath evaluation across every patient's latest
            // act.
            return DapperIO.Query<Paciente>(_connection, sql, new { ActTypeID = _datosPersonalesXmlPaths.ActTypeID } , _transaction, timeout: 240);
        }
        
        /// <summary>
        /// Returns one batch of patients with a usable document number, starting at desdeEntRoleID
        /// and ordered by EntRoleID. Passing the last returned ID plus one gets the next batch.
        /// </summary>
        public IEnumerable<Paciente> GetPacientesConDocumentoValido(string xPathTipoDoc, string xPathNroDoc, int desdeEntRoleID, int cantidad)
        {
            // Unlike the key check above, only the document number is tested here. The document
            // type may be blank.
            var sql = $@"
select 
top {cantidad}
 Person.EntityID         EntityID
  , Person.Names	        Names
  , Person.SurNames         SurNames
  , case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
  , Person.Sex		        Sexo
  , pac.EntRoleID	EntRoleID
  , pac.RoleID
  , Act.LastUpdateDT		FechaActoDatos
  , Act.ActID               ActID
  , Act.XMLData
--  , os.EntRoleID			OSERID
--  , dbo.valores('DENOMINACION', os.ConsolidatedXML)		OSDescrip
--  , pla.EntRoleID		PlanERID
--  , dbo.valores('DESCRIPCION', pla.ConsolidatedXML)		PlanDescrip
-- ,Act.XMLData.value('({xPathTipoDoc}/text())[1]', 'varchar(100)') TipoDoc
-- ,Act.XMLData.value('({xPathNroDoc}/text())[1]', 'varchar(100)') NumDoc

from EntityRole pac
inner Join (
	Select Participation.EntRoleID, Max(ActSequenceId) ActSequenceId
	  From Participation
	Inner Join Act 
        on Act.ActID = Participation.ActID
	 Where Act.ActTypeID = {{=ActTypeID}}
       And Participation.ParticipationType in (10, 11)
	 Group By Participation.EntRoleID
) LastActSequence on LastActSequence.EntRoleID = pac.EntRoleID
inner Join Act on Act.ActSequenceID = LastActSequence.ActSequenceId
inner join Person on pac.entityid = person.entityid

where pac.roleid in (10,11)
and pac.EntRoleID >= {desdeEntRoleID}
and ltrim(rtrim(Act.XMLData.value('({xPathNroDoc}/text())[1]', 'varchar(100)'))) <> '' 
and ltrim(rtrim(Act.XMLData.value('({xPathNroDoc}/text())[1]', 'varchar(100)'))) <> '0'
and ltrim(rtrim(Act.XMLData.value('({xPathNroDoc}/text())[1]', 'varchar(100)'))) is not null

order by pac.EntRoleID
";

            return DapperIO.Query<Paciente>(_connection, sql, new { ActTypeID = _datosPersonalesXmlPaths.ActTypeID }  , _transaction, timeout: 240);
        }

        
        /// <summary>
        /// Paged search by partial surname and first name, optionally limited to roles valid on
        /// DateTo. It returns the page together with the total count of all matches.
        /// </summary>
        public PagedList<Paciente> SearchByFullName(string Nombre, string Apellido, int? limit = null, int? start = null, bool useFullTextSearch = true, DateTime? DateTo = null)
        {
            // The CTE takes each patient's highest ActID of the data type as the latest act. The
            // surname has ", <Names>" removed, so "Perez, Ana" with Names "Ana" shows as "Perez".
            // With start 3 and limit 20, the query skips 40 rows and takes 20. A missing start
            // counts as 1, and a null or zero limit returns every row.
            var sql = 
            $@"
WITH UltimosActos AS (
    SELECT 
        p.EntRoleID,
        MAX(a.ActID) AS UltimoActID
    FROM 
        Participation p
    INNER JOIN Act a ON a.ActID = p.ActID
    INNER JOIN EntityRole er ON p.EntRoleID = er.EntRoleID
    INNER JOIN Person per ON er.EntityID = per.EntityID
    WHERE 
        a.ActTypeID = @ActTypeID
        AND p.ParticipationType IN (10, 11)
        AND er.RoleID IN (10,11)
        {(DateTo.HasValue ? " AND ((er.DateFrom IS NULL OR er.DateFrom <= @DateTo) AND (er.DateTo IS NULL OR er.DateTo >= @DateTo))" : "")}
        {(!string.IsNullOrEmpty(Apellido) ? "AND per.SurNames LIKE '%' + @Apellido + '%'" : "")}
        {(!string.IsNullOrEmpty(Nombre) ? "AND per.Names LIKE '%' + @Nombre + '%'" : "")}
    GROUP BY 
        p.EntRoleID
)


SELECT        
    er.EntRoleID,
    er.EntityID,
    er.RoleID,
    a.XMLData , 
    er.[Order],
    er.DateFrom,
    er.DateTo,
    p.Names,
    replace( p.SurNames, ', ' + p.Names, '') SurNames,
	case when ISDATE(p.dob) = 1 then cast(p.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB,
    p.DOD,
    p.Sex AS Sexo,
    Total = COUNT(*) OVER()
FROM 
    EntityRole er
INNER JOIN 
    Person p ON er.EntityID = p.EntityID
INNER JOIN 
    UltimosActos ua ON er.EntRoleID = ua.EntRoleID
INNER JOIN 
    Act a ON ua.UltimoActID = a.ActID
ORDER BY 
    p.SurNames, p.Names DESC
"
    + (limit.GetValueOrDefault() == 0 ? "" : $"OFFSET (({start ?? 1} - 1) * {limit}) ROWS FETCH NEXT {limit} ROWS ONLY");        
        
        
            // Nombre and Apellido are matched with LIKE '%…%', so they are substrings. A null or
            // empty value leaves its condition out of the SQL.
            var parameters = new
            {
                ActTypeID = _datosPersonalesXmlPaths.ActTypeID,
                Nombre,
                Apellido,
                DateTo,
                RoleID = 10
            };
            int total = 0;
            // COUNT(*) OVER() is computed before OFFSET, so every row carries the full match
            // count. Splitting on "Total" maps it into the int, and the lambda keeps the last
            // value seen.
            var result = DapperIO.Query<Paciente, int, Paciente>(_connection, sql
                                                                ,(_p, _t) => {
                                                                    total = _t;
                                                                    return _p;
                                                                }, parameters , _transaction, true, "Total");


            // With no rows the callback never runs, so Total stays 0.
            return new PagedList<Paciente> { Items = result.ToList(), Total = total };
        }
    }
}

/*
 * Reads patients through a PacienteIO built fresh on each call from the inherited context's
 * connection and transaction plus the configured personal-data XML paths. Most reads then run
 * PatientActServices.ParseXMLDatosPersonales on the results, so callers receive patients with
 * their personal-data fields filled in. Overloads funnel into fewer IO methods: the string-based
 * Search builds a GenericIdentifier and calls the identifier-based Search, and GetExternalID
 * without a role uses Roles.Paciente. GetPlanInfoAsync bypasses PacienteIO; it runs a configured
 * stored procedure directly on the shared connection and maps each row with MapPatientPlanInfo.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    /// <summary>
    /// The _dbContext field comes from ServiceWithDbContext; the constructor only forwards the
    /// context.
    /// </summary>
    public class PatientRepository : ServiceWithDbContext
    {
        public PatientRepository(DBContext dBContext) : base(dBContext)
        {
        }

        public Paciente Get(int entityRoleId)
        {
            // Building a new PacienteIO on every call means nothing is kept between calls. Each
            // method here builds one the same way, passing the context's current transaction.
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            return pacienteIO.Get(entityRoleId);
        }

        public IEnumerable<Paciente> GetMany(IEnumerable<int> entityRoleIds)
        {
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            // Unlike GetConDatosPers, this does not parse the personal-data XML, so fields filled
            // by ParseXMLDatosPersonales stay as loaded.
            return pacienteIO.GetMany(entityRoleIds, true, null);
        }

        public IEnumerable<Paciente> GetByExternalID(string ExternalID, string EmpresaID)
        {
            PacienteIO p = new PacienteIO(this._dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);
            // Results are returned as the IO search gives them, with no XML parsing.
            return p.SearchByExternalID(ExternalID, EmpresaID);
        }

        public string GetExternalID(int pacienteId, string EmpresaID, string relationType = "")
        {
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            // Uses the Roles.Paciente role. The relationType default is an empty string, not null.
            return pacienteIO.GetExternalID(Roles.Paciente, pacienteId, EmpresaID, relationType);
        }

        public string GetExternalID(List<Roles> rolesID, int pacienteId, string EmpresaID, string relationType = "")
        {
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            return pacienteIO.GetExternalID(rolesID, pacienteId, EmpresaID, relationType);
        }

        public string GetExternalID(Roles roleID, int pacienteId, string EmpresaID, string relationType = "")
        {
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            return pacienteIO.GetExternalID(roleID, pacienteId, EmpresaID, relationType);
        }

        public Paciente GetConDatosPers(int entityRoleId)
        {
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            // ParseXMLDatosPersonales runs on the loaded patient, and any exception it throws
            // reaches the caller; the list overloads catch it instead.
            var paciente = pacienteIO.GetConDatosPers(entityRoleId);

            PatientActServices.ParseXMLDatosPersonales(paciente);
            return paciente;
        }

        public IEnumerable<Paciente> GetConDatosPers(IEnumerable<int> entityRoleIds, bool castEntroleString = false)
        {
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            var pacientes = pacienteIO.GetConDatosPers(entityRoleIds, castEntroleString);
            // A null or empty result is returned as is, so callers can get null here, whereas
            // GetByEntityIDs turns null into an empty sequence.
            if (pacientes == null || !pacientes.Any()) { return pacientes; }

            foreach (var paciente in pacientes)
            {
                // Only patients with XMLData are parsed. A parse exception is caught per patient,
                // so one bad record does not stop the rest; that patient is returned with its
                // personal data unparsed.
                if (paciente?.XMLData != null)
                {
                    try
                    {
                        PatientActServices.ParseXMLDatosPersonales(paciente);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return pacientes;
        }

        public Paciente GetByEntityID(string entityId)
        {
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            var paciente = pacienteIO.GetConDatosPers(entityId);

            // Unlike the int overload, a missing patient returns null without calling the parser.
            if (paciente != null)
            {
                PatientActServices.ParseXMLDatosPersonales(paciente);
            }

            return paciente;
        }

        public IEnumerable<Paciente> GetByEntityIDs(IEnumerable<string> entityIds, bool castEntroleString = false)
        {
            var pacienteIO = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dbContext.Transaction);

            var pacientes = pacienteIO.GetConDatosPers(entityIds, castEntroleString);

            // A null result becomes an empty sequence, so callers can enumerate without a null
            // check.
            if (pacientes == null)
            {
                return Enumerable.Empty<Paciente>();
            }

            foreach (var paciente in pacientes)
            {
                // Handled per patient as in GetConDatosPers: patients without XMLData are skipped,
                // and parse failures are caught.
                if (paciente?.XMLData != null)
                {
                    try
                    {
                        PatientActServices.ParseXMLDatosPersonales(paciente);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            

            return pacientes;
        }

        public IEnumerable<Paciente> Search(
            string NroDoc = null,
            string TipoDoc = null,
            int? IdCita = null,
            int? IdCobertura = null,
            string NroAfiliado = null,
            string fullName = null,
            string sexo = null,
            int cantidad = 1000,
            bool useFullTextSearch = true,
            bool castEntroleString = false,
            bool busquedaConjuntiva = false,
            DateTime? fechaNacimiento = null)
        {
            GenericIdentifier documento = null;

            if (NroDoc != null)
            {
                // A TipoDoc of "CPF" becomes a null type, so the number is searched without a
                // type. Any other TipoDoc, including null, is used as given. Example: NroDoc "123"
                // with TipoDoc "CPF" gives Type null and Value "123".
                string tipoDocEnBD = TipoDoc == "CPF" ? null : TipoDoc;
                documento = new GenericIdentifier { Type = tipoDocEnBD, Value = NroDoc };
            }

            // A TipoDoc given without NroDoc builds no identifier and has no effect on the search.
            return Search(documento, IdCita, IdCobertura, NroAfiliado, fullName, sexo, cantidad, useFullTextSearch, castEntroleString, busquedaConjuntiva, fechaNacimiento);
        }

        public IEnumerable<Paciente> Search(
            GenericIdentifier documento,
            int? IdCita = null,
            int? IdCobertura = null,
            string NroAfiliado = null,
            string fullName = null,
            string sexo = null,
            int cantidad = 1000,
            bool useFullTextSearch = true,
            bool castEntroleString = false,
            bool busquedaConjuntiva = false,
            DateTime? fechaNacimiento = null)
        {
            // At least one of document, appointment id, coverage id, affiliate number or name is
            // required. Whitespace-only text counts as missing, and sexo or fechaNacimiento alone
            // still raise BusinessException.
            if (documento == null
                && !IdCita.HasValue
                && !IdCobertura.HasValue
                && string.IsNullOrWhiteSpace(NroAfiliado)
                && string.IsNullOrWhiteSpace(fullName))
            {
                throw new BusinessException(Textos.SeDebeEspecificarParametroBusqueda);
            }

            var pacientes = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, this._dbContext.Transaction);

            CoberturaPaciente cobertura = null;
            // The coverage filter is built when NroAfiliado is non-null or IdCobertura is given,
            // so a coverage id alone still filters the search.
            if (NroAfiliado != null || IdCobertura.HasValue) { cobertura = new CoberturaPaciente { FinanciadorID = IdCobertura, NroAfiliado = NroAfiliado }; }

            // ToList materializes the IO result once, so the loop below runs over a fixed list.
            // The cantidad value (default 1000) is passed to the IO search.
            var pacsDB = pacientes.Search(fullName, documento, cobertura, IdCita, cantidad, useFullTextSearch, castEntroleString, busquedaConjuntiva, sexo, fechaNacimiento).ToList();

            var pacsToReturn = new List<Paciente>();

            pacsDB.ForEach((p) =>
            {
                // Parsing runs before the role check, so the PacienteTemporario mapper receives a
                // patient whose personal-data fields are already filled.
                PatientActServices.ParseXMLDatosPersonales(p);

                // Temporary patients are replaced by a mapped PacienteTemporario carrying an
                // estimated age. The age is read from the EdadEstimadaProvisional child element
                // under the ConsolidatedXml root.
                if (p.RoleID == (int)Roles.PacienteTemporario)
                {
                    int? edadEstimadaProvisional = null;
                    if (!string.IsNullOrEmpty(p.ConsolidatedXml))
                    {
                        // Malformed XML or a non-integer value leaves the estimated age null
                        // instead of failing the search. For example, a child element containing
                        // 42 yields 42, and one containing abc yields null.
                        try
                        {
                            var xElement = XElement.Parse(p.ConsolidatedXml);
                            var strEdadEstimadaProv = xElement.Element("EdadEstimadaProvisional")?.Value;
                            if (strEdadEstimadaProv != null && int.TryParse(strEdadEstimadaProv, out int edad))
                            {
                                edadEstimadaProvisional = edad;
                            }
                        }
                        catch (XmlException) { }
                        catch (ArgumentException) { }
                    }
                    PacienteTemporario pacAdd = AppConfig.Mappers.PacienteTemporario(p);
                    pacAdd.EdadEstimadaProvisional = edadEstimadaProvisional;
                    // ConsolidatedXml is cleared on both branches once it has been read, so no
                    // result carries the raw consolidated XML.
                    pacAdd.ConsolidatedXml = null;
                    pacsToReturn.Add(pacAdd);
                }
                else
                {
                    p.ConsolidatedXml = null;
                    pacsToReturn.Add(p);
                }
            });

            return pacsToReturn;
        }

        public IEnumerable<Paciente> Search(IEnumerable<GenericIdentifier> documentos, int cantidad = 1000)
        {
            // A null or empty list raises the same BusinessException as the other Search
            // overloads.
            if (documentos == null || !documentos.Any())
            {
                throw new BusinessException(Textos.SeDebeEspecificarParametroBusqueda);
            }

            var pacientes = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, this._dbContext.Transaction);

            // This overload applies no temporary-patient mapping and leaves ConsolidatedXml as
            // loaded.
            var pacsDB = pacientes.Search(documentos, cantidad).ToList();

            pacsDB.ForEach((p) =>
            {
                PatientActServices.ParseXMLDatosPersonales(p);
            });

            return pacsDB;
        }

        public PagedList<Paciente> SearchByFullName(string Nombre = null, string Apellido = null,
            int? limit = null, int? start = null, bool castEntroleString = false, DateTime? DateTo = null)
        {
            // Full-text search is fixed to true here; callers cannot turn it off.
            bool useFullTextSearch = true;
            var pacientes = new PacienteIO(_dbContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, this._dbContext.Transaction);

            var pacDataBase = pacientes.SearchByFullName(Nombre, Apellido, limit, start, useFullTextSearch, DateTo);

            // Only the returned page's Items are parsed, so Items must be non-null.
            foreach (var paciente in pacDataBase.Items)
            {
                PatientActServices.ParseXMLDatosPersonales(paciente);
            }

            return pacDataBase;
        }

        public async Task<IEnumerable<PatientPlanInfo>> GetPlanInfoAsync(string Credencial, string CodBeneficiario)
        {
            var result = new List<PatientPlanInfo>();

            // The cast gives access to the async command APIs. The connection is opened below only
            // if it is not already open, and it is not closed afterwards, so it stays with the
            // context.
            DbConnection conn = (DbConnection)this._dbContext.Connection;

            using (var command = conn.CreateCommand())
            {
                // The procedure name comes from configuration, and all three parameters are bound
                // by name.
                command.CommandText = AppConfig.Instance.WebfeelSettings.SPInfoPlanOdontologico;
                command.CommandType = System.Data.CommandType.StoredProcedure;

                var param1 = command.CreateParameter();
                param1.ParameterName = "@ve_cd_titulo";
                param1.Value = Credencial;
                command.Parameters.Add(param1);

                var param2 = command.CreateParameter();
                param2.ParameterName = "@ve_sq_beneficiario";
                param2.Value = CodBeneficiario;
                command.Parameters.Add(param2);

                var param3 = command.CreateParameter();
                param3.ParameterName = "@id_filial";
                // The third parameter is fixed to 1 on every call.
                param3.Value = 1;
                command.Parameters.Add(param3);

                // The command must carry the context's open transaction, because ADO.NET providers
                // such as SqlClient reject a command that lacks the active transaction of its
                // connection.
                if (_dbContext.Transaction != null)
                {
                    command.Transaction = (DbTransaction)_dbContext.Transaction;
                }

                if (conn.State != System.Data.ConnectionState.Open)
                {
                    await conn.OpenAsync();
                }


                // Each row becomes one PatientPlanInfo. A result with no rows gives an empty list,
                // not null.
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        result.Add(MapPatientPlanInfo(reader));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// DBNull columns become empty strings for text and default(DateTime) for dates, because
        /// `as` yields null for DBNull. Example: a DBNull dt_vigencia gives DateTime.MinValue. The
        /// idade column is converted with ToString, so a DBNull there also gives an empty string.
        /// </summary>
        private PatientPlanInfo MapPatientPlanInfo(DbDataReader reader)
        {
            return new PatientPlanInfo
            {
                Persona = reader["ds_pessoa"] as string ?? "",
                Empresa = reader["ds_empresa"] as string ?? "",
                Credencial = reader["cd_titulo"] as string ?? "",
                CodBeneficiario = reader["sq_beneficiario"] as string ?? "",
                Edad = reader["idade"].ToString() ?? "",
                Categoria = reader["ds_categoria"] as string ?? "",
                CPF = reader["nr_documento"] as string ?? "",
                PlanOdontologico = reader["cd_plodonto"] as string ?? "",
                PlanMedico = reader["cd_plmedico"] as string ?? "",
                InicioPlanMedico = reader["dt_iniplanomed"] as DateTime? ?? default(DateTime),
                InicioPlanOdontologico = reader["dt_iniplanoodo"] as DateTime? ?? default(DateTime),
                Ingreso = reader["dt_ingresso"] as DateTime? ?? default(DateTime),
                Vigencia = reader["dt_vigencia"] as DateTime? ?? default(DateTime),
                Titulo = reader["ds_statustitulo"] as string ?? "",
                Contrato = reader["ds_statuscontrato"] as string ?? "",
                BajaPlanMedico = reader["dt_fimplanomed"] as DateTime? ?? default(DateTime),
                BajaPlanOdontologico = reader["dt_fimplanoodo"] as DateTime? ?? default(DateTime)
            };
        }
    }
}

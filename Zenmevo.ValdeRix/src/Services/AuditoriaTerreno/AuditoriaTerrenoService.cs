/*
 * Builds the field-audit admission list for one patient role. It parses each admission's XML
 * payload, resolves an order id from a second database and attaches the visits and discharges.
 * Most other public methods open a fresh AuditoriaTerrenoIO over the shared DBContext connection
 * and transaction and hand the call to it. GrabarActAsync turns JSON into XML, merges any SCORE
 * values from an optional XSL transform, inserts an Act with author and patient participations,
 * and adds an ACTRELS row linking it to the admission act. GrabarMultimediaAsync stores the file
 * first, then an act describing it, then a relation from the origin act to the file's id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using Dapper;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO.AuditoriaTerreno;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.AuditoriaTerreno;
using Newtonsoft.Json;

namespace Zenmevo.ValdeRix.Services.AuditoriaTerreno
{
    public class AuditoriaTerrenoService
    {
        /// <summary>
        /// Supplies the connection and transaction shared by every IO object, repository and raw
        /// insert here, so all writes join whatever transaction the context currently holds.
        /// </summary>
        private readonly DBContext _dbContext;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Used only by ObtenerIdOrdenInternoAsync to open its own connection; the constructor
        /// rejects null or empty values.
        /// </summary>
        private readonly string _o2kConnectionString;

        public AuditoriaTerrenoService(DBContext dbContext, IDbConnectionFactory dbConnectionFactory, string o2kConnectionString)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
            _dbConnectionFactory = dbConnectionFactory ?? throw new ArgumentNullException(nameof(dbConnectionFactory));
            
            if (string.IsNullOrEmpty(o2kConnectionString))
                throw new ArgumentException("o2kConnectionString no puede ser vacío", nameof(o2kConnectionString));
            
            _o2kConnectionString = o2kConnectionString;
        }

        /// <summary>
        /// Runs one admission query, then one order lookup, one visit query and one discharge query
        /// per row, so the number of round trips grows with the number of admissions.
        /// </summary>
        public async Task<List<InternacionTerreno>> ObtenerInternacionesAsync(int erid, string actTypeIdInternacion, string actTypeIdVisita, string actTypeIdEgreso)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            var data = new List<InternacionTerreno>();
            var rows = await io.ObtenerInternacionesRawAsync(erid, actTypeIdInternacion);
            foreach (dynamic row in rows)
            {
                // A null XMLData becomes an empty string, and LoadXml throws on it, which ends the
                // whole call.
                string xml = row.XMLData?.ToString() ?? "";
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xml);
                // The document's first child is the record element; IdInternacion is required,
                // because a missing node makes InnerText throw, while the other fields below fall
                // back to defaults through the null-conditional operator.
                var nroInternacion = xmlDocument.FirstChild.SelectSingleNode("IdInternacion").InnerText;
                var idOrden = nroInternacion; // fallback
                // Any failure in the order lookup leaves idOrden equal to the admission number, so
                // the list is still built when the second database is unavailable.
                try
                {
                    idOrden = await ObtenerIdOrdenInternoAsync(nroInternacion);
                }
                catch { idOrden = nroInternacion; }

                var visitas = await io.ObtenerVisitasPacienteAsync(erid, nroInternacion, actTypeIdVisita);
                // The discharge query receives both the visit and the discharge act type ids.
                var egresos = await io.ObtenerEgresosPacienteAsync(erid, nroInternacion, actTypeIdVisita, actTypeIdEgreso);

                data.Add(new InternacionTerreno
                {
                    IdOrden = idOrden,
                    FechaInternacion = xmlDocument.FirstChild.SelectSingleNode("Fecha")?.InnerText ?? "",
                    FechaEgreso = xmlDocument.FirstChild.SelectSingleNode("FechaEgreso")?.InnerText ?? "",
                    IdInternacion = nroInternacion,
                    InternacionActoId = row.actid?.ToString() ?? "",
                    Prestador = xmlDocument.FirstChild.SelectSingleNode("Prestador")?.InnerText ?? "",
                    Obs = xmlDocument.FirstChild.SelectSingleNode("OBSERVACIONES")?.InnerText ?? "Sin Información",
                    Visitas = visitas,
                    Egresos = egresos
                });
            }

            return data;
        }

        /// <summary>
        /// QueryFirstOrDefaultAsync&lt;int&gt; yields 0 when no order matches, and 0 maps back to
        /// the admission number. For example, "12345" with no matching order returns "12345", and
        /// with order 987 it returns "987".
        /// </summary>
        private async Task<string> ObtenerIdOrdenInternoAsync(string nroInternacion)
        {
            // This connection is separate from _dbContext and its transaction, and the using block
            // disposes it after each lookup.
            using (var conn = _dbConnectionFactory.CreateConnection(_o2kConnectionString))
            {
                var sql = @"
SELECT AO.IdOrden
FROM AU_Ordenes AO
LEFT JOIN AU_TipSubOrden ATSO ON AO.IdTipSubOrden = ATSO.IdTipSubOrden
WHERE ATSO.IdTipoOrden = 11
AND AO.NroOrden = @NroOrden";
                var idOrden = await conn.QueryFirstOrDefaultAsync<int>(sql, new { NroOrden = nroInternacion });
                return idOrden == 0 ? nroInternacion : idOrden.ToString();
            }
        }

        public async Task<List<PrestadorCenso>> ObtenerPrestadoresCensoAsync(string username)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerPrestadoresCensoAsync(username);
        }

        public async Task<bool> UsuarioTienePrestadoresAsignadosAsync(string username)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            // Today's date is passed as the reference date for the assignment check.
            return await io.UsuarioTienePrestadoresAsignadosAsync(username, DateTime.Today);
        }

        public async Task<List<CensoInternado>> ObtenerCensoInternadosAsync(string codPrestador, string username)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerCensoInternadosAsync(codPrestador, username);
        }

        public async Task<List<ReporteListaInternacion>> ObtenerReporteListaInternacionesAsync(DateTime fechaDesde, DateTime fechaHasta)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerReporteListaInternacionesAsync(fechaDesde, fechaHasta);
        }

        public async Task<List<CensoInternado>> ImportarCensoAsync(DataTable dataTable)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ImportarCensoAsync(dataTable);
        }

        public async Task<ResultadoPaginadoAuditoriaTerreno<EntidadRelacionAuditoriaTerreno>> ObtenerEntidadesRelacionAsync(int roleId, DateTime fecha, string query, int start, int limit)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerEntidadesRelacionAsync(roleId, fecha, query, start, limit);
        }

        public async Task<ResultadoPaginadoAuditoriaTerreno<RelacionPrestadorAuditor>> ObtenerRelacionesPrestadorAuditorAsync(int roleIdHijo, DateTime fecha, string entityIdPadre, string relationType, int start, int limit)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerRelacionesPrestadorAuditorAsync(roleIdHijo, fecha, entityIdPadre, relationType, start, limit);
        }

        public async Task<int> GrabarRelacionPrestadorAuditorAsync(RelacionPrestadorAuditor relacion)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.GrabarRelacionPrestadorAuditorAsync(relacion);
        }

        public async Task BorrarRelacionPrestadorAuditorAsync(int idRelation)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            await io.BorrarRelacionPrestadorAuditorAsync(idRelation);
        }

        public async Task<List<ClinicaSGH>> ObtenerClinicasSGHAsync()
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerClinicasSGHAsync();
        }

        public async Task<List<EgresoClinicaPropia>> ObtenerEgresosClinicasPropiasAsync(string sgh, DateTime dateFrom)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerEgresosClinicasPropiasAsync(sgh, dateFrom);
        }

        public async Task<string> ObtenerActJsonAsync(string actId, string entityId)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            var act = await io.ObtenerActPacienteAsync(actId, entityId);
            // Returns null when the act is not found or has no XML, instead of throwing.
            if (act?.XMLData == null)
                return null;

            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(act.XMLData.ToString());
            // Newtonsoft turns the root element into the single top-level JSON property.
            return JsonConvert.SerializeXmlNode(xmlDocument);
        }

        public async Task<List<MotivoInternacionTerreno>> ObtenerMotivosInternacionAsync()
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerMotivosInternacionAsync();
        }

        public async Task<List<MultimediaAuditoriaTerreno>> ObtenerMultimediaAsync(string entityId, string actId, int actTypeIdAdjunto)
        {
            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.ObtenerMultimediaAsync(entityId, actId, actTypeIdAdjunto);
        }

        public Files ObtenerArchivoMultimedia(int dbid)
        {
            // Only InvalidOperationException from the repository maps to null, meaning the file
            // was not found; any other exception propagates.
            try
            {
                var repository = new TblFilesRepository(_dbContext);
                return repository.GetFileData(dbid);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the JSON as an XML act tied to the user (Author participation) and the patient
        /// (MainComplement participation), then links it to the admission act. Returns null on
        /// blank input or unresolved ids, otherwise the new ActID.
        /// </summary>
        public async Task<string> GrabarActAsync(bool esEgreso, string jsonData, string entityId, string actInternacion, int actTypeId, string username)
        {
            if (string.IsNullOrWhiteSpace(jsonData) || string.IsNullOrWhiteSpace(entityId) || string.IsNullOrWhiteSpace(actInternacion))
                return null;

            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            var patientErid = await io.ObtenerEntRoleIdPacienteAsync(entityId);
            var userErid = await io.ObtenerEntRoleIdUsuarioAsync(username);
            // Unresolved ids end with null here, whereas GrabarMultimediaAsync throws for the same
            // condition.
            if (patientErid <= 0 || userErid <= 0)
                return null;

            // The path is empty when the act type has no schema, and ValidarXml then returns the
            // XML unchanged.
            var xsdPath = await ObtenerXsdPathActTypeAsync(actTypeId);
            // Any JSON error in this conversion is not caught and propagates to the caller.
            var xml = ConvertJsonToXml(jsonData);
            var validatedXml = ValidarXml(xml, xsdPath);
            var now = DateTime.Now;

            // Both participations copy act.ActID as it stands after NewAct, so they must be built
            // from this same instance.
            var act = Act.NewAct();
            act.ActTypeID = actTypeId;
            act.ActMood = Act.ActMoodType.Fact;
            act.ActDateFrom = now;
            act.XSDPath = xsdPath;
            // The parsed document and the raw string both hold the validated XML.
            act.XMLData = XDocument.Parse(validatedXml);
            act.ActConsolidatedXML = validatedXml;
            act.Participation.Add(new Participation
            {
                ParticipationType = (int)DefaultTypes.ParticipationType.Author,
                EntRoleID = userErid,
                ActID = act.ActID
            });
            act.Participation.Add(new Participation
            {
                ParticipationType = (int)DefaultTypes.ParticipationType.MainComplement,
                EntRoleID = patientErid,
                ActID = act.ActID
            });

            var actRepository = new ActRepository(_dbContext);
            // The act is inserted before the relation row, which targets its ActID, and both use
            // the context transaction.
            actRepository.Insert(act);
            CrearRelacionLegacy(actInternacion, act.ActID, 0, "N");
            return act.ActID;
        }

        /// <summary>
        /// Uses synchronous Dapper Execute on the shared connection and passes
        /// _dbContext.Transaction, so the row commits or rolls back together with the act insert
        /// when a transaction is active.
        /// </summary>
        private void CrearRelacionLegacy(string actIdOrigin, string actIdTarget, int relTypeId, string negation)
        {
            _dbContext.Connection.Execute(@"INSERT INTO ACTRELS (ActIDOrigin, ActIDTarget, Negation, RelTypeID)
VALUES (@ActIDOrigin, @ActIDTarget, @Negation, @RelTypeID)",
                new
                {
                    ActIDOrigin = actIdOrigin,
                    ActIDTarget = actIdTarget,
                    Negation = negation,
                    RelTypeID = relTypeId
                },
                _dbContext.Transaction);
        }

        /// <summary>
        /// Returns an empty string when the act type row is missing or has no schema file, and
        /// returns rooted schema paths unchanged. Relative names are joined to the configured
        /// schemas folder: "Visita.xsd" with folder "C:\S" gives "C:\S\Visita.xsd". When the folder
        /// setting is missing it becomes "", and Path.Combine returns the bare file name.
        /// </summary>
        private async Task<string> ObtenerXsdPathActTypeAsync(int actTypeId)
        {
            var repo = new ActTypesRepository(_dbContext);
            var row = await repo.GetAsync(actTypeId).ConfigureAwait(false);
            var schemaFile = row?.ActTypeSchema ?? string.Empty;
            var schemasPath = AppConfig.Instance.WebfeelSettings?.Paths?.Schemas ?? string.Empty;

            if (string.IsNullOrWhiteSpace(schemaFile))
                return string.Empty;

            if (Path.IsPathRooted(schemaFile))
                return schemaFile;

            return Path.Combine(schemasPath, schemaFile);
        }

        /// <summary>
        /// Unlike GrabarActAsync, it throws on incomplete input or unresolved ids, so true is the
        /// only value it returns.
        /// </summary>
        public async Task<bool> GrabarMultimediaAsync(string actIdOrigen, string entityId, string username, int actTypeIdAdjunto, string originalFileName, string contentType, byte[] binaryData)
        {
            if (string.IsNullOrWhiteSpace(actIdOrigen) || string.IsNullOrWhiteSpace(entityId) || binaryData == null || binaryData.Length == 0)
                throw new ArgumentException("Datos incompletos para grabar multimedia");

            var io = new AuditoriaTerrenoIO(_dbContext.Connection, _dbContext.Transaction);
            var patientErid = await io.ObtenerEntRoleIdPacienteAsync(entityId);
            var userErid = await io.ObtenerEntRoleIdUsuarioAsync(username);
            if (patientErid <= 0)
                throw new InvalidOperationException($"No se encontró EntRoleID de paciente para EntityID '{entityId}'");
            if (userErid <= 0)
                throw new InvalidOperationException($"No se encontró EntRoleID de usuario para username '{username}'");

            // A blank name becomes "blob". For "blob", whether defaulted or sent literally, the
            // stored name is the current tick count and the extension is empty. "informe.pdf" is
            // stored as "informe.pdf" with extension ".pdf".
            var safeOriginalName = string.IsNullOrWhiteSpace(originalFileName) ? "blob" : originalFileName;
            var fileName = safeOriginalName == "blob" ? DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture) : safeOriginalName;
            var extension = Path.GetExtension(safeOriginalName) ?? string.Empty;
            var mime = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType;

            var tblFilesRepo = new TblFilesRepository(_dbContext);
            // The file row is inserted first, so its dbid can be embedded in the act XML and used
            // as the relation target.
            var dbid = tblFilesRepo.InsertFile(new Files
            {
                FileName = fileName,
                ContentType = mime,
                BinaryData = binaryData
            });

            var xsdPath = await ObtenerXsdPathActTypeAsync(actTypeIdAdjunto);
            // SecurityElement.Escape replaces &, <, >, quotes and apostrophes, so user-supplied
            // names cannot break the parse below; DBID is numeric and needs no escaping.
            var xmlData = "<FileName>" + SecurityElement.Escape(fileName) + "</FileName>" +
                "<Extension>" + SecurityElement.Escape(extension) + "</Extension>" +
                "<ContentType>" + SecurityElement.Escape(mime) + "</ContentType>" +
                "<URL></URL>" +
                "<FileDesc>" + SecurityElement.Escape(safeOriginalName) + "</FileDesc>" +
                "<FileCategory>1</FileCategory>" +
                "<DBID>" + dbid.ToString(CultureInfo.InvariantCulture) + "</DBID>" +
                "<ActId>" + SecurityElement.Escape(actIdOrigen) + "</ActId>";

            var act = Act.NewAct();
            act.ActTypeID = actTypeIdAdjunto;
            act.ActMood = Act.ActMoodType.Fact;
            act.ActDateFrom = DateTime.Now;
            act.XSDPath = xsdPath;
            // The fragments have several top-level elements, so they are wrapped in an ACT root to
            // form one document.
            act.XMLData = XDocument.Parse("<ACT>" + xmlData + "</ACT>");
            // XDocument.ToString produces indented text, unlike the raw string stored by
            // GrabarActAsync.
            act.ActConsolidatedXML = act.XMLData.ToString();
            act.Participation.Add(new Participation
            {
                ParticipationType = (int)DefaultTypes.ParticipationType.Author,
                EntRoleID = userErid,
                ActID = act.ActID
            });
            act.Participation.Add(new Participation
            {
                ParticipationType = (int)DefaultTypes.ParticipationType.MainComplement,
                EntRoleID = patientErid,
                ActID = act.ActID
            });

            var actRepo = new ActRepository(_dbContext);
            actRepo.Insert(act);
            // Relation type 3 points from the origin act to the file's dbid, not to the new act's
            // ActID.
            CrearRelacionLegacy(actIdOrigen, dbid.ToString(CultureInfo.InvariantCulture), 3, "N");

            return true;
        }

        private static string ConvertJsonToXml(string json)
        {
            // Newtonsoft requires a JSON object with a single root property here and throws
            // otherwise.
            return JsonConvert.DeserializeXmlNode(json).OuterXml;
        }

        /// <summary>
        /// Finds an .xsl file next to the schema (for example "C:\S\Visita.xsd" gives
        /// "C:\S\Visita.xsl") and runs it over the input. Each child of the first SCORE element in
        /// the output is copied into the first element of the same name in the input. If the output
        /// has &lt;SCORE&gt;&lt;Total&gt;7&lt;/Total&gt;&lt;/SCORE&gt;, the first &lt;Total&gt;
        /// becomes "7", and names absent from the input are not added. Every failure returns the
        /// input unchanged.
        /// </summary>
        private static string ValidarXml(string xml, string xsdPath)
        {
            var xslCompiledTransform = new XslCompiledTransform();
            var xsltArgumentList = new XsltArgumentList();

            var xmlDocument = new XmlDocument();
            var newXmlDocument = new XmlDocument();
            try
            {
                // Clearing the resolver before loading keeps LoadXml from fetching DTDs or
                // external entities referenced by the input.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(xml);
            }
            catch
            {
                return xml;
            }

            string xsltFile;
            try
            {
                if (string.IsNullOrWhiteSpace(xsdPath))
                    return xml;

                xsltFile = Path.ChangeExtension(xsdPath, ".xsl");
                if (!File.Exists(xsltFile))
                    return xml;

                // XsltSettings(false, true) disables the document() function and enables embedded
                // script. XmlUrlResolver resolves includes and imports relative to the stylesheet.
                xslCompiledTransform.Load(xsltFile, new XsltSettings(false, true), new XmlUrlResolver());
            }
            catch
            {
                return xml;
            }

            try
            {
                using (var sw = new StringWriter(CultureInfo.InvariantCulture))
                {
                    xslCompiledTransform.Transform(xmlDocument, xsltArgumentList, sw);
                    // The transform output must be a well-formed single-rooted document; otherwise
                    // LoadXml throws and the catch returns the original XML.
                    newXmlDocument.LoadXml(sw.ToString());
                }

                if (newXmlDocument.GetElementsByTagName("SCORE").Count > 0)
                {
                    foreach (XmlNode node in newXmlDocument.GetElementsByTagName("SCORE")[0].ChildNodes)
                    {
                        if (xmlDocument.GetElementsByTagName(node.Name).Count > 0)
                        {
                            xmlDocument.GetElementsByTagName(node.Name)[0].InnerText = node.InnerText;
                        }
                    }
                }

                // Returns the updated input document, not the transform output, serialized without
                // indentation.
                return xmlDocument.OuterXml;
            }
            catch
            {
                return xml;
            }
        }
    }
}

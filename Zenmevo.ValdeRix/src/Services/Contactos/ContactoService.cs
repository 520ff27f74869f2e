/*
 * Manages patient contact requests stored as acts whose payload is an XML document. Settings
 * supply the act type, status IDs, catalogs and XML paths that drive every read and write. Reads
 * go through ContactoIO into ContactoActData, and ParseSummary or ParseDetail then map fields out
 * of the XML using the configured paths. Creation and response follow one path: validate, resolve
 * status and responsible, BuildXml, BuildAct, insert through ActService, then re-parse the built
 * act for the result. Every IO helper is built on the shared DBContext's current connection and
 * transaction, so reads made inside CreateAsync's transaction see its uncommitted state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Contactos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Contactos;

namespace Zenmevo.ValdeRix.Services.Contactos
{
    public class ContactoService : ServiceWithDbContext
    {
        /// <summary>
        /// Read-only after construction; the null catalogs it may hold are treated as empty by Set,
        /// Contains and Description.
        /// </summary>
        private readonly ContactoSettings _settings;
        /// <summary>
        /// Reads and writes values at configured paths beneath XmlPaths.Root; it is shared by
        /// parsing and building.
        /// </summary>
        private readonly ContactoXmlAccessor _xml;
        public ContactoService(DBContext dbContext, ContactoSettings settings) : base(dbContext)
        {
            // Null settings throw before ValidateSettings runs. ValidateSettings then rejects a
            // null XmlPaths before XmlPaths.Root is dereferenced on the next line.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            ValidateSettings(settings);
            _xml = new ContactoXmlAccessor(settings.XmlPaths.Root);
        }

        /// <summary>
        /// Returns contact acts together with administrative document acts for the patient. Parsing
        /// happens in a lazy Select, so ParseSummary runs only when the caller enumerates.
        /// </summary>
        public IEnumerable<ContactoResumen> GetByPatient(int patientEntRoleID)
        {
            ValidatePatient(patientEntRoleID);
            // Kept as its own set so ParseSummary can tell document rows from contact rows.
            var documents = Set(_settings.AdministrativeDocumentActTypeIDs);
            // Distinct drops the contact act type when it is also listed as a document type. For
            // example, documents {5,7} and ActTypeID 7 give types [5,7].
            var types = documents.Concat(new[] { _settings.ActTypeID }).Distinct().ToArray();
            return new ContactoIO(_dbContext.Connection, _dbContext.Transaction).GetByPatient(patientEntRoleID, types, _settings.PatientReadParticipationTypes, _settings.HistoricalRelationTypeID).Select(data => ParseSummary(data, documents));
        }

        public ContactoCatalogos GetCatalogs()
        {
            // Motives listed here start as completed in the catalog; every other motive starts as
            // pending.
            var completedMotiveIDs = Set(_settings.InitialCompletedMotiveIDs);
            // Users without a positive EntRoleID or without any usable name are dropped, and the
            // rest are sorted by display name.
            var users = new UsuarioIO(_dbContext.Connection, _dbContext.Transaction).Get()
                .Where(user => user.EntRoleID > 0)
                .Select(user => new ContactoUsuario { ID = user.EntRoleID.ToString(CultureInfo.InvariantCulture), EntRoleID = user.EntRoleID, Descripcion = GetUserName(user) })
                .Where(user => !string.IsNullOrWhiteSpace(user.Descripcion))
                .OrderBy(user => user.Descripcion)
                .ToArray();
            return new ContactoCatalogos
            {
                EstadoPendienteID = _settings.PendingStatusID,
                EstadoRealizadoID = _settings.CompletedStatusID,
                ContactadosPor = _settings.ContactadosPor,
                Motivos = (_settings.Motivos ?? Enumerable.Empty<ContactoMotivo>()).Select(motive => new ContactoMotivo
                {
                    ID = motive.ID,
                    Descripcion = motive.Descripcion,
                    ClaveTraduccion = motive.ClaveTraduccion,
                    DiasVencimiento = motive.DiasVencimiento,
                    RequiereLocal = motive.RequiereLocal,
                    RequierePostOperatorio = motive.RequierePostOperatorio,
                    ResponsableAutomatico = motive.ResponsableAutomatico,
                    EstadoInicialID = completedMotiveIDs.Contains(IntValue(motive.ID)) ? _settings.CompletedStatusID : _settings.PendingStatusID
                }).ToArray(),
                PostOperatorios = _settings.PostOperatorios,
                Locales = _settings.Locales,
                RolesResponsables = _settings.RolesResponsables,
                Usuarios = users,
                Estados = _settings.Estados
            };
        }

        /// <summary>
        /// Returns null when no matching contact exists for the patient; a blank actID is rejected
        /// before any query.
        /// </summary>
        public ContactoDetalle Get(string actID, int patientEntRoleID)
        {
            ValidatePatient(patientEntRoleID);
            if (string.IsNullOrWhiteSpace(actID)) throw new ContactoValidationException("actIdInvalido", "ActID inválido.", nameof(actID));
            var data = GetIO().GetContact(actID, patientEntRoleID, _settings.ActTypeID, _settings.PatientReadParticipationTypes, _settings.HistoricalRelationTypeID);
            return data == null ? null : ParseDetail(data, patientEntRoleID);
        }

        /// <summary>
        /// Validation, motive lookup and user lookup all run before the transaction opens, so a
        /// rejected request never consumes a counter value.
        /// </summary>
        public async Task<ContactoDetalle> CreateAsync(NuevoContacto request, string loggedUserAlias)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            ValidatePatient(request.PacienteEntRoleID);
            var motive = GetMotive(request.MotivoID);
            var user = GetLoggedUser(loggedUserAlias);
            ValidateNew(request, motive);
            // For example, with MotivoID 3 in InitialCompletedMotiveIDs and no EstadoID in the
            // request, ResolveStatus falls back to CompletedStatusID.
            var initialStatus = Set(_settings.InitialCompletedMotiveIDs).Contains(request.MotivoID) ? _settings.CompletedStatusID : _settings.PendingStatusID;
            var statusID = ResolveStatus(request.EstadoID, initialStatus);
            // The counter read, the act insert and the commit share one transaction so a request
            // number is consumed only when the act is saved. If anything throws before the commit,
            // the transaction is rolled back.
            _dbContext.BeginTransaction();
            try
            {
            var number = await new ContadoresGenericosRepository(_dbContext).GetNextValueAsync(_settings.CounterID).ConfigureAwait(false);
            // Today's date becomes both the act date and the base for the due date in BuildXml.
            var date = DateTime.Today;
            // Must follow ValidateNew, which guarantees a user ID is present when
            // ResolveResponsible reaches its final branch.
            var responsible = ResolveResponsible(request, motive, user);
            var completed = statusID == _settings.CompletedStatusID;
            // A response date is filled in automatically only when the contact is created already
            // completed; a pending contact keeps it null unless the request supplies one.
            var responseDate = request.FechaRespuesta ?? (completed ? date : null);
            // Likewise, the logged user is recorded as responder only for completed contacts when
            // no responder was given.
            var responder = First(request.ResponsableRespuesta, completed ? GetUserName(user) : null);
            var xml = BuildXml(number, date, request, motive, responsible, statusID, responseDate, responder, request.ObservacionRespuesta);
            // The act type's schema path is stored as the new act's XSDPath.
            var activityType = await new WebfeelRepository(_dbContext).ActTypes.GetAsync(_settings.ActTypeID).ConfigureAwait(false);
            var act = BuildAct(date, xml, request.PacienteEntRoleID, user.EntRoleID, activityType.ActTypeSchema);
            new ActService(_dbContext).Insert(act);
            _dbContext.CommitTransaction();
            // Serializes the built act through ToData and parses it again, so the result has the
            // same shape as Get without re-reading from the database.
            return ParseDetail(ToData(act), request.PacienteEntRoleID);
            }
            catch
            {
                _dbContext.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// All work is synchronous, and the result is wrapped in a completed Task. A missing
        /// contact returns a null result.
        /// </summary>
        public Task<ContactoDetalle> RespondAsync(ResponderContacto request, string loggedUserAlias)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            ValidatePatient(request.PacienteEntRoleID);
            // With no requested status (null, zero or negative), a response leaves the contact
            // pending.
            var statusID = ResolveStatus(request.EstadoID, _settings.PendingStatusID);
            var data = GetIO().GetContact(request.ActID, request.PacienteEntRoleID, _settings.ActTypeID, _settings.PatientReadParticipationTypes, _settings.HistoricalRelationTypeID);
            if (data == null) return Task.FromResult<ContactoDetalle>(null);
            var current = ParseDetail(data, request.PacienteEntRoleID);
            var user = GetLoggedUser(loggedUserAlias);
            var completed = statusID == _settings.CompletedStatusID;
            var responseDate = request.FechaRespuesta ?? (completed ? DateTime.Today : null);
            var responder = First(request.ResponsableRespuesta, completed ? GetUserName(user) : null);
            // Copies the stored values so BuildXml rewrites the original fields unchanged; only
            // status and the response fields change. These stored values are not re-checked by
            // ValidateNew.
            var editableRequest = new NuevoContacto
            {
                PacienteEntRoleID = current.PacienteEntRoleID,
                ContactadoPorID = current.ContactadoPorID,
                MotivoID = current.MotivoID,
                Detalle = current.Detalle,
                PostOperatorioID = current.PostOperatorioID,
                LocalRespuestaID = current.LocalRespuestaID,
                ResponsableRolIDs = current.ResponsableRolIDs,
                ResponsableRolDescripcion = current.ResponsableRolDescripcion,
                ResponsableUsuarioEntRoleID = current.ResponsableUsuarioEntRoleID
            };
            // Rebuilt from the stored detail rather than re-resolved. Display prefers the role
            // description and falls back to the user name.
            var responsible = new ResponsibleData { RoleIDs = current.ResponsableRolIDs, RoleDescription = current.ResponsableRolDescripcion, UserEntRoleID = current.ResponsableUsuarioEntRoleID, UserDescription = current.ResponsableUsuarioDescripcion, Display = First(current.ResponsableRolDescripcion, current.ResponsableUsuarioDescripcion) };
            // Keeps the original number and date, so the due date is recomputed from the original
            // act date. GetMotive throws if the stored motive is no longer configured.
            var xml = BuildXml(current.Numero, current.Fecha, editableRequest, GetMotive(current.MotivoID), responsible, statusID, responseDate, responder, request.Observacion);
            // Reuses the stored act's XSD path instead of looking up the act type again.
            var act = BuildAct(current.Fecha, xml, request.PacienteEntRoleID, user.EntRoleID, data.XSDPath);
            // The existing ActID is passed to Insert together with the newly built act.
            new ActService(_dbContext).Insert(act, data.ActID);
            return Task.FromResult(ParseDetail(ToData(act), request.PacienteEntRoleID));
        }

        /// <summary>
        /// Tolerates unparseable XML. The description then falls back to ActTypeDesc, status and
        /// responsible become empty, and Vence is null.
        /// </summary>
        private ContactoResumen ParseSummary(ContactoActData data, HashSet<int> documents)
        {
            XElement value = null;
            try { value = XDocument.Parse(data.XMLData).Root; } catch { }
            // Document rows read their description from DocumentoDescripcion and never show status
            // or responsible.
            var isDocument = documents.Contains(data.ActTypeID);
            var statusID = value == null ? string.Empty : _xml.Get(value, _settings.XmlPaths.Estado);
            return new ContactoResumen
            {
                ActID = data.ActID,
                ActTypeID = data.ActTypeID,
                Fecha = data.ActDateFrom ?? DateTime.MinValue,
                Descripcion = value == null ? data.ActTypeDesc : First(_xml.Get(value, isDocument ? _settings.XmlPaths.DocumentoDescripcion : _settings.XmlPaths.Resumen), data.ActTypeDesc),
                Vence = value == null ? null : DateValue(_xml.Get(value, _settings.XmlPaths.Vencimiento)),
                Estado = isDocument || value == null ? string.Empty : First(Description(_settings.Estados, statusID), _xml.Get(value, _settings.XmlPaths.EstadoDescripcion)),
                Responsable = isDocument || value == null ? string.Empty : First(_xml.Get(value, _settings.XmlPaths.TareaPara), _xml.Get(value, _settings.XmlPaths.ResponsableRolDescripcion), _xml.Get(value, _settings.XmlPaths.ResponsableUsuarioDescripcion)),
                EsDocumento = isDocument
            };
        }

        /// <summary>
        /// Unlike ParseSummary, an XML parse error propagates to the caller. Missing or non-numeric
        /// IDs become 0.
        /// </summary>
        private ContactoDetalle ParseDetail(ContactoActData data, int patientEntRoleID)
        {
            var x = XDocument.Parse(data.XMLData).Root;
            var statusID = IntValue(_xml.Get(x, _settings.XmlPaths.Estado));
            var rolID = _xml.Get(x, _settings.XmlPaths.ResponsableRol);
            var erID = NullableIntValue(_xml.Get(x, _settings.XmlPaths.ResponsableUsuario));
            var erName = _xml.Get(x, _settings.XmlPaths.ResponsableUsuarioDescripcion);
            // Older payloads may store a user ID without its name. In that case the name is looked
            // up, and an unknown user gives an empty name.
            if (string.IsNullOrWhiteSpace(erName) && erID.HasValue) { var user = new UsuarioIO(_dbContext.Connection, _dbContext.Transaction).GetByERID(erID.Value); erName = user == null ? string.Empty : GetUserName(user); }
            return new ContactoDetalle
            {
                ActID = data.ActID,
                PacienteEntRoleID = patientEntRoleID,
                Numero = IntValue(_xml.Get(x, _settings.XmlPaths.NumeroSolicitud)),
                Fecha = data.ActDateFrom ?? DateTime.MinValue,
                ContactadoPorID = _xml.Get(x, _settings.XmlPaths.ContactadoPor),
                MotivoID = IntValue(_xml.Get(x, _settings.XmlPaths.Motivo)),
                Detalle = _xml.Get(x, _settings.XmlPaths.Detalle),
                PostOperatorioID = _xml.Get(x, _settings.XmlPaths.PostOperatorio),
                LocalRespuestaID = _xml.Get(x, _settings.XmlPaths.LocalRespuesta),
                ResponsableRolIDs = rolID,
                ResponsableRolDescripcion = First(_xml.Get(x, _settings.XmlPaths.ResponsableRolDescripcion), Description(_settings.RolesResponsables, rolID)),
                ResponsableUsuarioEntRoleID = erID,
                ResponsableUsuarioDescripcion = erName,
                EstadoID = statusID,
                FechaRespuesta = DateValue(_xml.Get(x, _settings.XmlPaths.FechaRespuesta)),
                ResponsableRespuesta = _xml.Get(x, _settings.XmlPaths.ResponsableRespuesta),
                ObservacionRespuesta = _xml.Get(x, _settings.XmlPaths.ObservacionRespuesta),
                Vence = DateValue(_xml.Get(x, _settings.XmlPaths.Vencimiento)),
                PuedeResponder = statusID != _settings.CompletedStatusID
            };
        }

        /// <summary>
        /// Rebuilds the whole payload from scratch on every write, for both creation and response.
        /// Dates are written as yyyy-MM-dd with the invariant culture, which matches the first
        /// format DateValue accepts.
        /// </summary>
        private XDocument BuildXml(int number, DateTime date, NuevoContacto request, ContactoMotivo motive, ResponsibleData responsible, int statusID, DateTime? responseDate, string responseUser, string responseObservation)
        {
            var document = _xml.CreateDocument();
            var root = document.Root;
            // Post-operative and location are stored as IDs; their catalog descriptions appear
            // only in the summary text.
            var post = Description(_settings.PostOperatorios, request.PostOperatorioID);
            var location = Description(_settings.Locales, request.LocalRespuestaID);
            _xml.Set(root, _settings.XmlPaths.NumeroSolicitud, number.ToString(CultureInfo.InvariantCulture), false);
            _xml.Set(root, _settings.XmlPaths.ContactadoPor, request.ContactadoPorID, false);
            _xml.Set(root, _settings.XmlPaths.Motivo, request.MotivoID.ToString(CultureInfo.InvariantCulture), false);
            _xml.Set(root, _settings.XmlPaths.PostOperatorio, request.PostOperatorioID, true);
            _xml.Set(root, _settings.XmlPaths.Detalle, request.Detalle, true);
            _xml.Set(root, _settings.XmlPaths.LocalRespuesta, request.LocalRespuestaID, true);
            _xml.Set(root, _settings.XmlPaths.ResponsableRol, responsible.RoleIDs, true);
            _xml.Set(root, _settings.XmlPaths.ResponsableUsuario, responsible.UserEntRoleID?.ToString(CultureInfo.InvariantCulture), true);
            _xml.Set(root, _settings.XmlPaths.Estado, statusID.ToString(CultureInfo.InvariantCulture), false);
            _xml.Set(root, _settings.XmlPaths.FechaRespuesta, responseDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), true);
            _xml.Set(root, _settings.XmlPaths.ResponsableRespuesta, responseUser, true);
            _xml.Set(root, _settings.XmlPaths.ObservacionRespuesta, responseObservation, true);
            // The summary is computed from the same values, so it reflects the response fields as
            // well.
            _xml.Set(root, _settings.XmlPaths.Resumen, BuildSummary(number, motive.Descripcion, post, request.Detalle, location, responseObservation, responseUser), false);
            // For example, a motive with DiasVencimiento 5 gives a due date five days after the
            // act date, and a null value leaves the due date empty.
            var due = motive.DiasVencimiento == null ? null : date.AddDays(motive.DiasVencimiento.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            _xml.Set(root, _settings.XmlPaths.Vencimiento, due, false);
            _xml.Set(root, _settings.XmlPaths.TareaPara, responsible.Display ?? string.Empty, false);
            return document;
        }

        /// <summary>
        /// Precedence runs from a configured rule for the motive, to the automatic current-user
        /// motives, to an explicit role, and finally to an explicit user. The first rule whose
        /// MotiveIDs contain the motive wins.
        /// </summary>
        private ResponsibleData ResolveResponsible(NuevoContacto request, ContactoMotivo motive, Usuario currentUser)
        {
            var rule = (_settings.ReglasResponsable ?? Enumerable.Empty<ContactoReglaResponsable>()).FirstOrDefault(item => Set(item.MotiveIDs).Contains(request.MotivoID));
            if (rule != null) return new ResponsibleData { RoleIDs = rule.RoleIDs, RoleDescription = rule.Description, Display = rule.Description };
            if (Set(_settings.AutomaticUserMotiveIDs).Contains(request.MotivoID))
            {
                var name = GetUserName(currentUser);
                return new ResponsibleData { UserEntRoleID = currentUser.EntRoleID, UserDescription = name, Display = name };
            }
            if (!string.IsNullOrWhiteSpace(request.ResponsableRolIDs))
            {
                // Matches the role by exact string ID against the configured responsible roles.
                var role = (_settings.RolesResponsables ?? Enumerable.Empty<ContactoOpcion>()).FirstOrDefault(item => item.ID == request.ResponsableRolIDs);
                if (role == null) throw new ContactoValidationException("rolResponsableInvalido", "Rol responsable inválido.");
                return new ResponsibleData { RoleIDs = role.ID, RoleDescription = role.Descripcion, Display = role.Descripcion };
            }
            // Reached only when neither a rule nor the automatic list applies and no role was
            // given. ValidateNew has then ensured a user ID is present.
            var user = new UsuarioIO(_dbContext.Connection, _dbContext.Transaction).GetByERID(request.ResponsableUsuarioEntRoleID.Value);
            if (user == null) throw new ContactoValidationException("usuarioResponsableInvalido", "Usuario responsable inválido.");
            var selectedName = GetUserName(user);
            return new ResponsibleData { UserEntRoleID = user.EntRoleID, UserDescription = selectedName, Display = selectedName };
        }

        /// <summary>
        /// Throws ContactoValidationException on the first rule broken, checked in the order
        /// written.
        /// </summary>
        private void ValidateNew(NuevoContacto request, ContactoMotivo motive)
        {
            // ContactadoPorID is optional, but when given it must be in the catalog.
            if (!string.IsNullOrWhiteSpace(request.ContactadoPorID) && !Contains(_settings.ContactadosPor, request.ContactadoPorID)) throw new ContactoValidationException("contactadoPorInvalido", "Quién realizó el contacto no pertenece al catálogo configurado.");
            // Post-operative data is required exactly when the motive requires it, and rejected
            // otherwise.
            if (motive.RequierePostOperatorio && !Contains(_settings.PostOperatorios, request.PostOperatorioID)) throw new ContactoValidationException("postOperatorioRequerido", "Debe indicar el resultado del retorno pós-operatório.");
            if (!motive.RequierePostOperatorio && !string.IsNullOrWhiteSpace(request.PostOperatorioID)) throw new ContactoValidationException("postOperatorioNoCorresponde", "El resultado pós-operatório no corresponde al motivo seleccionado.");
            // Location is enforced only for motives that require it; a location on other motives
            // is accepted.
            if (motive.RequiereLocal && !Contains(_settings.Locales, request.LocalRespuestaID)) throw new ContactoValidationException("localRequerido", "Debe indicar dónde retirará el paciente.");
            var hasRule = (_settings.ReglasResponsable ?? Enumerable.Empty<ContactoReglaResponsable>()).Any(rule => Set(rule.MotiveIDs).Contains(request.MotivoID));
            var usesAutomatic = Set(_settings.AutomaticUserMotiveIDs).Contains(request.MotivoID);
            if (!hasRule && !usesAutomatic)
            {
                var hasRole = !string.IsNullOrWhiteSpace(request.ResponsableRolIDs);
                var hasUser = request.ResponsableUsuarioEntRoleID.HasValue;
                // Requires exactly one of role or user: both set and neither set are both
                // rejected. Rule-driven and automatic motives skip this check because
                // ResolveResponsible ignores both choices for them.
                if (hasRole == hasUser) throw new ContactoValidationException("responsableExclusivo", "Debe seleccionar solamente un rol o un usuario responsable.");
            }
        }

        private ContactoMotivo GetMotive(int id)
        {
            // Compares the configured string ID with the number's invariant text, so a configured
            // "03" does not match 3.
            var motive = (_settings.Motivos ?? Enumerable.Empty<ContactoMotivo>()).FirstOrDefault(item => item.ID == id.ToString(CultureInfo.InvariantCulture));
            if (motive == null) throw new ContactoValidationException("motivoInvalido", "Motivo inválido.");
            return motive;
        }

        /// <summary>
        /// Null, zero or negative requests use the fallback. The chosen value, fallback included,
        /// must exist in Estados. For example, requested 0, fallback 1 and Estados IDs "1" and "2"
        /// give 1.
        /// </summary>
        private int ResolveStatus(int? requestedStatusID, int fallbackStatusID)
        {
            var value = requestedStatusID.GetValueOrDefault() > 0 ? requestedStatusID.Value : fallbackStatusID;
            if (!Contains(_settings.Estados, value.ToString(CultureInfo.InvariantCulture))) throw new ContactoValidationException("estadoInvalido", "Estado inválido.", nameof(requestedStatusID));
            return value;
        }

        /// <summary>
        /// Each act gets two participations, one for the patient and one for the acting user, both
        /// tied to the ActID produced by NewAct.
        /// </summary>
        private Act BuildAct(DateTime date, XDocument xml, int patientID, int userID, string xsdPath)
        {
            var act = Act.NewAct(_settings.ActTypeID, Act.ActMoodType.Fact);
            act.ActDateFrom = date;
            act.XSDPath = xsdPath;
            act.XMLData = xml;
            act.Participation = new List<Participation>
            {
                new Participation { ActID = act.ActID, ParticipationType = _settings.PatientParticipationType, EntRoleID = patientID },
                new Participation { ActID = act.ActID, ParticipationType = _settings.UserParticipationType, EntRoleID = userID }
            };
            return act;
        }

        /// <summary>
        /// Uses the first user returned for the alias, which must have a positive EntRoleID.
        /// </summary>
        private Usuario GetLoggedUser(string alias)
        {
            var user = new UsuarioIO(_dbContext.Connection, _dbContext.Transaction).Get(alias).FirstOrDefault();
            if (user == null || user.EntRoleID <= 0) throw new ContactoValidationException("usuarioAutenticadoNoEncontrado", "No se encontró el usuario autenticado.");
            return user;
        }

        private ContactoIO GetIO() => new ContactoIO(_dbContext.Connection, _dbContext.Transaction);
        /// <summary>
        /// Serializes without formatting so ParseDetail receives the same kind of string as a
        /// stored row.
        /// </summary>
        private static ContactoActData ToData(Act act) => new ContactoActData { ActID = act.ActID, ActTypeID = act.ActTypeID, ActDateFrom = act.ActDateFrom, XMLData = act.XMLData.ToString(SaveOptions.DisableFormatting), XSDPath = act.XSDPath };
        /// <summary>
        /// A null input gives an empty set, so membership tests return false.
        /// </summary>
        private static HashSet<int> Set(IEnumerable<int> values) => new HashSet<int>(values ?? Enumerable.Empty<int>());
        private static bool Contains(IEnumerable<ContactoOpcion> values, string id) => (values ?? Enumerable.Empty<ContactoOpcion>()).Any(item => item.ID == id);
        private static string Description(IEnumerable<ContactoOpcion> values, string id) => (values ?? Enumerable.Empty<ContactoOpcion>()).FirstOrDefault(item => item.ID == id)?.Descripcion;
        /// <summary>
        /// Returns the first non-blank value, or an empty string, and never null.
        /// </summary>
        private static string First(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        /// <summary>
        /// Null or non-numeric text gives 0, whereas NullableIntValue gives null.
        /// </summary>
        private static int IntValue(string raw) => int.TryParse(raw, out var value) ? value : 0;
        private static int? NullableIntValue(string raw) => int.TryParse(raw, out var value) ? value : null;
        /// <summary>
        /// Tries yyyy-MM-dd and then dd/MM/yyyy exactly, and then a general pt-BR parse. Null or
        /// unparseable text gives null.
        /// </summary>
        private static DateTime? DateValue(string raw)
        {
            if (DateTime.TryParseExact(raw, new[] { "yyyy-MM-dd", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)) return value;
            return DateTime.TryParse(raw, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out value) ? value : null;
        }
        private static string GetUserName(Usuario user)
        {
            // Joins the given names and surnames with single spaces, skipping blank parts, and
            // falls back to Alias when both are blank.
            var value = string.Join(" ", new[] { user.Names, user.SurNames }.Where(part => !string.IsNullOrWhiteSpace(part))).Trim();
            return string.IsNullOrWhiteSpace(value) ? user.Alias : value;
        }
        /// <summary>
        /// Each optional part is appended only when it is non-blank. For example, number 12, motive
        /// "M", post "P" and detail " d " give "Solicitação: 12 M P. d".
        /// </summary>
        private static string BuildSummary(int number, string motive, string post, string detail, string location, string response, string responder)
        {
            var value = $"Solicitação: {number} {motive}";
            if (!string.IsNullOrWhiteSpace(post)) value += " " + post + ".";
            if (!string.IsNullOrWhiteSpace(detail)) value += " " + detail.Trim();
            if (!string.IsNullOrWhiteSpace(location)) value += " Paciente retira em " + location;
            if (!string.IsNullOrWhiteSpace(response)) value += " Resposta: " + response.Trim();
            if (!string.IsNullOrWhiteSpace(responder)) value += " " + responder;
            return value;
        }
        /// <summary>
        /// Zero and negative patient IDs are rejected.
        /// </summary>
        private static void ValidatePatient(int id) { if (id <= 0) throw new ContactoValidationException("pacienteInvalido", "Paciente inválido.", nameof(id)); }
        private static void ValidateSettings(ContactoSettings s)
        {
            // Only these IDs and XmlPaths are mandatory; the catalogs and motive lists may be null
            // because every helper treats null as empty.
            if (s.ActTypeID <= 0 || s.CounterID <= 0 || s.PatientParticipationType <= 0 || s.UserParticipationType <= 0 || s.HistoricalRelationTypeID <= 0 || s.XmlPaths == null)
                throw new ArgumentException("La configuración de Contactos es incompleta.", nameof(s));
        }

        /// <summary>
        /// Holds either role fields or user fields; Display is the text written to the TareaPara
        /// path.
        /// </summary>
        private sealed class ResponsibleData
        {
            public string RoleIDs { get; set; }
            public string RoleDescription { get; set; }
            public int? UserEntRoleID { get; set; }
            public string UserDescription { get; set; }
            public string Display { get; set; }
        }
    }
}

/*
 * Registers patient web users, updates their contact data and passwords, and handles activation
 * and password-reset tokens. RegistrarAsync either re-registers a not-yet-activated user linked to
 * an existing patient, or inserts a new web user, creating the patient as well when none is found.
 * It runs inside a transaction on the shared DBContext and then sends the activation mail built by
 * SendActivationMail. Activation and reset tokens are Base64-encoded GUIDs stored in
 * ActivationToken, and Activar and GetUserByToken restore '+' characters before looking them up.
 * The remaining methods write through WebUsersRepository.UpdateAsync.
 */
using Zenmevo.ValdeRix.Messaging;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Zenmevo.Webfeel;
using Zenmevo.ValdeRix.Resources;

namespace Zenmevo.ValdeRix.Services.Security
{
    /// <summary>
    /// Input for RegistrarAsync, which requires Alias, Apellidos, Email and NumDoc and fills in
    /// TipoDoc as "DNI" when it is null.
    /// </summary>
    public class PatientWebUserRegistrationModel
    {
        public string Alias { get; set; }
        public string Pwd { get; set; }
        public int? PacienteID { get; set; }
        public string TipoDoc { get; set; }
        public string NumDoc { get; set; }
        public string Apellidos { get; set; }
        public string Nombres { get; set; }
        public string Email { get; set; }
        public string Celular { get; set; }
        public DateTime? DOB { get; set; }
        public string Sexo { get; set; }
        public int? CoberturaID { get; set; }
        public int? PlanID { get; set; }

        public string NroAfiliado { get; set; }
        /// <summary>
        /// The setter is private, so callers fill the existing dictionary. RegistrarAsync does not
        /// read it.
        /// </summary>
        public Dictionary<string, object> ExtraInfo { get; private set; } = new Dictionary<string, object>();
    }

    public class PatientWebUserService : ServiceWithDbContext
    {
        public PatientWebUserService(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// With ERRORSINOEXISTE, a missing patient raises an error instead of being created. With
        /// preactivar, a new user is stored as active with no token and no mail. The mail
        /// parameters are required whenever a mail is sent; otherwise SendActivationMail throws.
        /// </summary>
        public async Task<UsuarioWeb> RegistrarAsync(PatientWebUserRegistrationModel patientUser,
            ManejoPaciente manejoPaciente = ManejoPaciente.CREARSINOEXISTE, bool preactivar = false,
            string urlCliente = null, EmailSenderConfig emailSenderConfig = null, string remitente = null)
        {
            if (patientUser is null)
            {
                throw new ArgumentNullException(nameof(patientUser));
            }

            if (string.IsNullOrWhiteSpace(patientUser.Alias) ||
                string.IsNullOrWhiteSpace(patientUser.Apellidos) ||
                string.IsNullOrWhiteSpace(patientUser.Email) ||
                string.IsNullOrWhiteSpace(patientUser.NumDoc))
            {
                throw new BusinessException(Textos.DatosIncompletos);
            }

            patientUser.TipoDoc = patientUser.TipoDoc ?? "DNI";

            if (!preactivar && string.IsNullOrWhiteSpace(patientUser.Email))
            {
                throw new BusinessException(ErroresInternos.MailNoEspecificado);
            }

            _dbContext.BeginTransaction();

            WebfeelRepository repo = new WebfeelRepository(_dbContext);
            Paciente paciente = null;
            // The hash is computed once, up front, and used by both the re-registration and the
            // new-user paths.
            string passwordHash = SecurityService.HashPassword(patientUser.Pwd);
            string entityID;

            // An existing patient is looked up only when PacienteID is supplied. Without it, a new
            // patient is created or, under ERRORSINOEXISTE, an error is raised.
            if (patientUser.PacienteID != null)
            {
                paciente = repo.Patients.Get(patientUser.PacienteID ?? throw new Exception());
            }

            if (paciente != null)
            {
                UsuarioWeb usrExistente = repo.WebUsers.GetByEntityID(paciente.EntityID, true).FirstOrDefault();

                if (usrExistente != null)
                {
                    // Only a user still in the UsuarioWebNoActivado role can be registered again.
                    // Any other role means the account is already in use.
                    if (usrExistente.RoleID != (int)Roles.UsuarioWebNoActivado) //Ya estaba activado
                    {
                        throw new BusinessException(Textos.UsuarioYaExiste);
                    }

                    //Reactivar usuario
                    if (!patientUser.Email.Equals(usrExistente.Email, StringComparison.OrdinalIgnoreCase) ||
                        !SecurityService.VerifyHashedPassword(usrExistente.HashedPassword, patientUser.Pwd) ||
                        !patientUser.Alias.Equals(usrExistente.Alias))
                    {
                        //CAMBIOS
                        usrExistente.Alias = patientUser.Alias;
                        // This block runs only when the email (ignoring case), the password
                        // (checked against the stored hash) or the alias (case-sensitive) differs.
                        // The new values then replace the stored ones.
                        usrExistente.HashedPassword = passwordHash;
                        usrExistente.Email = patientUser.Email;
                        await repo.WebUsers.UpdateAsync(usrExistente).ConfigureAwait(false);
                        _dbContext.CommitTransaction();
                    }

                    // The mail reuses the user's existing ActivationToken and is sent whatever
                    // preactivar says.
                    SendActivationMail(usrExistente, urlCliente, emailSenderConfig, remitente);
                    return usrExistente;
                }
            }

            //LLEGAMOS ACA, NO EXISTE USUARIO PARA ESTE PACIENTE. 
            entityID = Guid.NewGuid().ToString().ToUpperInvariant();

            // The upper-case GUID from entityID becomes the EntityID of both the new user and a
            // new patient. For an existing patient it is replaced by that patient's EntityID
            // further down. DateFrom uses local time.
            UsuarioWeb nuevoUsuario = new UsuarioWeb
            {
                EntityID = entityID,
                Alias = patientUser.Alias,
                HashedPassword = passwordHash,
                Email = patientUser.Email,
                Celular = patientUser.Celular,
                DateFrom = DateTime.Now,
                Activo = preactivar,
            };

            if (!nuevoUsuario.Activo)
            {
                // A GUID is 16 bytes, so the token is 24 Base64 characters ending in "==". It may
                // contain '+' and '/', which is why the mail URL-encodes it and why Activar turns
                // spaces back into '+'.
                nuevoUsuario.ActivationToken = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            }

            if (paciente == null)
            {
                if (manejoPaciente == ManejoPaciente.ERRORSINOEXISTE)
                {
                    throw new BusinessException(Textos.NoSeEncuentraPaciente);
                }

                List<CoberturaPaciente> coberturaPacientes = new List<CoberturaPaciente>();

                // A lifted comparison with null is false, so a null or non-positive CoberturaID
                // adds no coverage. Likewise a null or non-positive PlanID leaves the plan null.
                if (patientUser.CoberturaID > 0)
                {
                    Cobertura cobertura = repo.Coberturas.Get(patientUser.CoberturaID.Value);
                    Plan plan = null;
                    if (patientUser.PlanID > 0)
                    {
                        plan = repo.Planes.Get(patientUser.PlanID.Value);
                    }

                    coberturaPacientes.Add(new CoberturaPaciente
                    {
                        Financiador = cobertura,
                        Plan = plan,
                        NroAfiliado = patientUser.NroAfiliado
                    });
                }

                // The new patient shares the web user's EntityID. A missing DOB falls back to
                // DateTime.MinValue, and the document pair becomes the patient's single
                // identifier.
                paciente = new Paciente(Roles.Paciente)
                {
                    EntityID = entityID,
                    RoleID = (int)Roles.Paciente,
                    Names = patientUser.Nombres,
                    SurNames = patientUser.Apellidos,
                    DOB = patientUser.DOB ?? DateTime.MinValue,
                    Documentos = new List<GenericIdentifier> { new GenericIdentifier { Type = patientUser.TipoDoc, Value = patientUser.NumDoc } },
                    TelefonoCelular = patientUser.Celular,
                    Sexo = patientUser.Sexo,
                    Email = patientUser.Email,
                    Coberturas = coberturaPacientes
                };

                // PatientService is built on the same DBContext, so the patient is created through
                // the context that holds the open transaction.
                new PatientService(_dbContext).Create(paciente);
            }
            else
            {
                nuevoUsuario.EntityID = paciente.EntityID;
            }

            // The user is linked to the patient, whether new or existing, before the insert.
            nuevoUsuario.Paciente = paciente;
            await repo.WebUsers.InsertAsync(nuevoUsuario).ConfigureAwait(false);

            // The commit happens before the mail is sent. A failing mail therefore throws after
            // the user and patient are already stored.
            _dbContext.CommitTransaction();

            if (!preactivar)
            {
                SendActivationMail(nuevoUsuario, urlCliente, emailSenderConfig, remitente);
            }

            return nuevoUsuario;
        }

        /// <summary>
        /// The alias must match at most one user, because SingleOrDefault throws on duplicates.
        /// Email and phone are always overwritten, so omitting one stores null. With updatePatient,
        /// the same two values are copied to the patient that has the user's EntityID.
        /// </summary>
        public async Task UpdateContacto(string alias, string email = null, string celular = null, bool updatePatient = false)
        {
            WebUsersRepository webRepo = new WebUsersRepository(_dbContext);

            UsuarioWeb webUser = webRepo.GetByAlias(alias).SingleOrDefault();

            if (webUser == null)
            {
                throw new BusinessException(ErroresInternos.UsuarioNoEncontrado);
            }

            webUser.Celular = celular;
            webUser.Email = email;

            await webRepo.UpdateAsync(webUser).ConfigureAwait(false);

            if (updatePatient)
            {
                PatientRepository patRepo = new PatientRepository(_dbContext);
                var pat = patRepo.GetByEntityID(webUser.EntityID);
                pat.Email = email;
                pat.TelefonoCelular = celular;
                PatientService service = new PatientService(_dbContext);
                service.Update(pat);
            }
        }

        /// <summary>
        /// Takes a hash that is already computed, unlike RegistrarAsync, which hashes the plain
        /// password itself.
        /// </summary>
        public async Task UpdatePasswordHash(string alias, string hashedPassword)
        {
            WebUsersRepository webRepo = new WebUsersRepository(_dbContext);
            UsuarioWeb webUser = webRepo.GetByAlias(alias).SingleOrDefault();
            webUser.HashedPassword = hashedPassword;
            await webRepo.UpdateAsync(webUser).ConfigureAwait(false);
        }

        /// <summary>
        /// Envia el mail de confirmación
        /// </summary>
        public static void SendActivationMail(UsuarioWeb usuario, string urlCliente, EmailSenderConfig emailSenderConfig, string remitente)
        {
            // All three mail settings are checked before anything else, so missing configuration
            // surfaces as an ArgumentException rather than a send failure.
            if (urlCliente == null || emailSenderConfig == null || remitente == null)
            {
                throw new ArgumentException(ErroresInternos.EmailErrorConfiguracion);
            }

            string visibleUserName = $"{usuario.SurNames} {usuario.Names}";

            string subject = Textos.ActivacionDeUsuario;

            // The activation parameters are appended with the right separator. A URL with no query
            // gets "?cmd=activate&t=…", and one that already has parameters gets
            // "&cmd=activate&t=…".
            if (urlCliente.Contains('?')) //Ya tiene algunos parametros
            {
                urlCliente += "&";
            }
            else
            {
                urlCliente += "?";
            }

            string confirmationLinkHtml = $"<a href='{urlCliente}cmd=activate&t={HttpUtility.UrlEncode(usuario.ActivationToken)}'>{Textos.HagaClickAqui}</a>";
            // The user's name and alias are HTML-encoded before they go into the body. The Textos
            // strings are inserted as they are.
            string body = $"<h2>{Textos.SistemaDeTurnos}</h2><p><b>{HttpUtility.HtmlEncode(visibleUserName)}</b></p><p>{Textos.HaIniciadoRegistroConElAlias}: {HttpUtility.HtmlEncode(usuario.Alias)}</p><p>{Textos.HagaClickLinkActivarUsuario}</p>{confirmationLinkHtml}";

            EmailMessage msg = new EmailMessage
            {
                Body = body,
                IsHtml = true,
                Subject = subject,
                RecipientAdresses = new List<string>() { usuario.Email }
            };

            EmailSender sender = new EmailSender();
            var result = sender.Send(msg, emailSenderConfig, remitente);

            // A failed send becomes a BusinessException, so callers see mail problems as business
            // errors.
            if (!result.success)
            {
                throw new BusinessException(ErroresInternos.ErrorEnvioMail);
            }
        }

        public async Task Activar(string t)
        {
            // A '+' in the token can come back as a space after query-string decoding. For
            // example, "ab+c==" arrives as "ab c==", and this line restores it so the stored token
            // matches.
            t = t.Replace(' ', '+');

            WebUsersRepository repo = new WebUsersRepository(_dbContext);
            await repo.ActivaUsuario(t).ConfigureAwait(false);
        }

        public async Task InitResetPassword(UsuarioWeb user, string urlCliente, EmailSenderConfig emailSenderConfig,
            string remitente, string passwordResetOrganizationName = null, string passwordResetLogoUrl = null)
        {
            if (user is null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            // The new token overwrites ActivationToken, the same field that the activation link
            // uses, and is saved before the mail is built.
            user.ActivationToken = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            WebUsersRepository webRepo = new WebUsersRepository(_dbContext);
            await webRepo.UpdateAsync(user).ConfigureAwait(false);

            // When the user has no Names, the patient found by the user's EntityID is attached
            // before the reset mail is sent.
            if (string.IsNullOrWhiteSpace(user.Names))
            {
                PatientRepository patRepo = new PatientRepository(_dbContext);
                user.Paciente = patRepo.GetByEntityID(user.EntityID);
            }

            UsuarioService.SendPasswordResetMail(user, urlCliente, emailSenderConfig, remitente, passwordResetOrganizationName, passwordResetLogoUrl);
        }

        public UsuarioWeb GetUserByToken(string t)
        {
            // The same space-to-'+' repair as in Activar, needed for Base64 tokens taken from a
            // URL.
            t = t.Replace(' ', '+');
            WebUsersRepository repo = new WebUsersRepository(_dbContext);
            return repo.GetUserByToken(t);
        }

        public async Task<UsuarioWeb> ChangePassword(UsuarioWeb usr, string newPasswordHash)
        {
            if (usr is null)
            {
                throw new ArgumentNullException(nameof(usr));
            }

            // Stores the given hash as it is and returns the same instance after saving it.
            usr.HashedPassword = newPasswordHash;
            WebUsersRepository webRepo = new WebUsersRepository(_dbContext);
            await webRepo.UpdateAsync(usr).ConfigureAwait(false);
            return usr;
        }
    }
}

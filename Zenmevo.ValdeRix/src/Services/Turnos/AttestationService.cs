/*
 * Records and reads patient attestations stored as Acts of the configured ActTypeIDAttestation
 * type. Each Act carries an XML document with the device type, model, third-person flag, comment,
 * and either a raw payload or a file id. Appointment-based methods load the Cita to take its date
 * and time and its first patient, then link the Act to that appointment. The attention-id methods
 * link the Act under an attention id with a fixed source label instead. Reads go through
 * WebfeelTurnosRepository and writes through WebfeelRepository, both built on the same DBContext.
 * UploadAttestationWebfeelFiles inserts or updates a file and writes a new id back to the caller's
 * attachment.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System.Linq;
using System.Xml.Linq;
using System;
using Zenmevo.Webfeel.Models.General;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Services.Turnos
{
	public class AttestationService : ServiceWithDbContext
	{
		/// <summary>
		/// Write side for Acts, Citas links and files, created once per service instance.
		/// </summary>
		private WebfeelRepository webfeelRepository;
		/// <summary>
		/// Read side for acts linked to an appointment and for attestations by attention id, plus
		/// linking an act to an attention id.
		/// </summary>
		private WebfeelTurnosRepository webfeelTurnosRepository;

		public AttestationService(DBContext dBContext) : base(dBContext)
		{
			webfeelRepository = new WebfeelRepository(this._dbContext);
			webfeelTurnosRepository = new WebfeelTurnosRepository(this._dbContext);
		}

        /// <summary>
        /// Requires a device. ActTypeIDAttestation.Value throws InvalidOperationException when no
        /// type is configured, and Pacientes.First() throws when the appointment has no patient.
        /// </summary>
        public async Task<Act> PatientAttest(int idCita, string payload, AttestationDevice attestationDevice, string comment, bool thirdPersonAttestator = false)
		{
			if(attestationDevice == null)
			{
				throw new BusinessException(Textos.ParametrosIncorrectos);
			}

            var appointment = webfeelRepository.Turnos.Citas.Get(idCita);

			var attestAct = Act.NewAct(AppConfig.Instance.ActTypeIDAttestation.Value, Act.ActMoodType.Fact);
			// Both act dates are the appointment's scheduled FechaHora, not the moment the
			// attestation is recorded.
			attestAct.ActDateFrom = appointment.FechaHora;
			attestAct.ActDateTo = appointment.FechaHora;
			// Only the appointment's first patient becomes the act's MainComplement participant;
			// any other patients are not attached.
			attestAct.Participation.Add(new Participation()
            {
				EntRoleID = appointment.Pacientes.First().EntRoleID,
				ParticipationType = (int)DefaultTypes.ParticipationType.MainComplement
            });

			// The layout is Attestation > AttestationDevice (type, model, third-person flag,
			// comment) plus AttestationData holding the payload as text. LINQ to XML escapes the
			// payload and writes the bool as true or false.
			XElement root = new XElement("Attestation");
			var xmlDevice = new XElement("AttestationDevice");
			xmlDevice.Add(new XElement("AttestationDeviceType", attestationDevice.AttestationDeviceType));
			xmlDevice.Add(new XElement("AttestationDeviceModel", attestationDevice.Model));
            xmlDevice.Add(new XElement("AttestationThirdPersonAttestator", thirdPersonAttestator));
            xmlDevice.Add(new XElement("AttestationComment", comment));

			root.Add(xmlDevice);
			root.Add(new XElement("AttestationData", payload));

			attestAct.XMLData = new XDocument(root);

			// The insert and the appointment link share one transaction and must run in this
			// order, because the link uses attestAct.ActID from the inserted act.
			_dbContext.BeginTransaction();

			webfeelRepository.Acts.Insert(attestAct);

            await webfeelRepository.Turnos.Citas.AddActAsync(appointment.ID, attestAct.ActID)
                .ConfigureAwait(false);

            _dbContext.CommitTransaction();

			return attestAct;
		}

		/// <summary>
		/// Retrieve attestation of patient with respective acts
		/// </summary>
		public async Task<Act> GetPatientAttestation(int IDCita)
		{
            // Unlike the write methods, the read methods check the configured type first and fail
            // with a plain Exception.
            if (!AppConfig.Instance.ActTypeIDAttestation.HasValue)
			{
				throw new Exception("El tipo de acto del attestation no esta configurado");
			}

			// Returns the first act of the attestation type linked to the appointment, or null
			// when there is none.
			return (await this.webfeelTurnosRepository.Citas.GetActsAsync(IDCita, AppConfig.Instance.ActTypeIDAttestation)
                .ConfigureAwait(false))
                .FirstOrDefault();
		}

        public async Task<Attestation> GetAttestationByIDAtencion(string IDAtencion)
        {
            if (!AppConfig.Instance.ActTypeIDAttestation.HasValue)
            {
                throw new Exception("El tipo de acto del attestation no esta configurado");
            }

            // Returns the last attestation in the order the repository gives for that attention
            // id, or null when none exists.
            return (await this.webfeelTurnosRepository.Attestation.GetAttestationAsync(IDAtencion, AppConfig.Instance.ActTypeIDAttestation)
                .ConfigureAwait(false))
                .LastOrDefault();
        }

        /// <summary>
        /// Builds the same XML as PatientAttest, except that AttestationFileID replaces
        /// AttestationData. The act is dated with the current time and gets no participation.
        /// </summary>
        public async Task<Act> SaveAttestationByIDAtencion(string idAtencion, int? fileID, AttestationDevice attestationDevice, string comment, bool thirdPersonAttestator = false)
        {
            if (attestationDevice == null)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            var attestAct = Act.NewAct(AppConfig.Instance.ActTypeIDAttestation.Value, Act.ActMoodType.Fact);
            attestAct.ActDateFrom = DateTime.Now;
            attestAct.ActDateTo = DateTime.Now;

            XElement root = new XElement("Attestation");
            var xmlDevice = new XElement("AttestationDevice");
            xmlDevice.Add(new XElement("AttestationDeviceType", attestationDevice.AttestationDeviceType));
            xmlDevice.Add(new XElement("AttestationDeviceModel", attestationDevice.Model));
            xmlDevice.Add(new XElement("AttestationThirdPersonAttestator", thirdPersonAttestator));
            xmlDevice.Add(new XElement("AttestationComment", comment));

            root.Add(xmlDevice);
            root.Add(new XElement("AttestationFileID", fileID.ToString()));

            attestAct.XMLData = new XDocument(root);

            webfeelRepository.Acts.Insert(attestAct);

            // Links the act under the attention id with a fixed source label, using the ActID set
            // by the insert above.
            await webfeelTurnosRepository.Attestation.AddActAsync(idAtencion, attestAct.ActID, "Tasy")
                .ConfigureAwait(false);

            return attestAct;
        }

        /// <summary>
        /// Rebuilds the XML from scratch, so any earlier payload or file id on the act is replaced.
        /// It then moves both act dates to now and updates the act in place.
        /// </summary>
        public async Task<Act> UpdateAttestationByIDAtencion(Act attestAct, int? fileID, 
            AttestationDevice attestationDevice, string comment, bool thirdPersonAttestator = false)
        {
            if (!AppConfig.Instance.ActTypeIDAttestation.HasValue)
            {
                throw new Exception("No se puede hacer un update en el attestation");
            }

            if (attestationDevice == null)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            XElement root = new XElement("Attestation");
            var xmlDevice = new XElement("AttestationDevice");
            xmlDevice.Add(new XElement("AttestationDeviceType", attestationDevice.AttestationDeviceType));
            xmlDevice.Add(new XElement("AttestationDeviceModel", attestationDevice.Model));
            xmlDevice.Add(new XElement("AttestationThirdPersonAttestator", thirdPersonAttestator));
            xmlDevice.Add(new XElement("AttestationComment", comment));

            root.Add(xmlDevice);
            root.Add(new XElement("AttestationFileID", fileID.ToString()));

            attestAct.XMLData = new XDocument(root);
            attestAct.ActDateFrom = DateTime.Now;
            attestAct.ActDateTo = DateTime.Now;

            await webfeelRepository.Acts.UpdateAsync(attestAct);

            return attestAct;
        }

        /// <summary>
        /// Re-reads the appointment to reset the act dates to its FechaHora, then rebuilds the XML
        /// around the new payload.
        /// </summary>
        public async Task<Act> UpdateAttestation(Act attestAct, int idCita, string payload, AttestationDevice attestationDevice, string comment, bool thirdPersonAttestator = false)
		{
            if (!AppConfig.Instance.ActTypeIDAttestation.HasValue)
            {
                throw new Exception("No se puede hacer un update en el attestation");
            }

            if (attestationDevice == null)
			{
				throw new BusinessException(Textos.ParametrosIncorrectos);
			}

            var appointment = webfeelRepository.Turnos.Citas.Get(idCita);

            attestAct.ActDateFrom = appointment.FechaHora;
            attestAct.ActDateTo = appointment.FechaHora;
            // Appends a participation to those the passed act already carries; existing ones are
            // not replaced.
            attestAct.Participation.Add(new Participation()
            {
                EntRoleID = appointment.Pacientes.First().EntRoleID,
                ParticipationType = (int)DefaultTypes.ParticipationType.MainComplement
            });

            XElement root = new XElement("Attestation");
			var xmlDevice = new XElement("AttestationDevice");
			xmlDevice.Add(new XElement("AttestationDeviceType", attestationDevice.AttestationDeviceType));
			xmlDevice.Add(new XElement("AttestationDeviceModel", attestationDevice.Model));
			xmlDevice.Add(new XElement("AttestationThirdPersonAttestator", thirdPersonAttestator));
			xmlDevice.Add(new XElement("AttestationComment", comment));

			root.Add(xmlDevice);
			root.Add(new XElement("AttestationData", payload));

			attestAct.XMLData = new XDocument(root);

			await webfeelRepository.Acts.UpdateAsync(attestAct);

			return attestAct;
		}

		/// <summary>
		/// Copies the attachment's id, name, data and content type into a new Files object. Without
		/// an id it inserts the file and writes the new id back into the caller's attachment; with
		/// an id it updates that file.
		/// </summary>
		public void UploadAttestationWebfeelFiles(Files attachment)
		{
			Files webfeelFile = new Files()
			{
				ID = attachment.ID,
				FileName = attachment.FileName,
				BinaryData = attachment.BinaryData,
				ContentType = attachment.ContentType,
			};

			if (!webfeelFile.ID.HasValue)
			{
				int fileID = webfeelRepository.TblFiles.InsertFile(webfeelFile);
				attachment.ID = fileID;
			}
			else
			{
				webfeelRepository.TblFiles.UpdateFile(webfeelFile);
			}
		}
	}
}

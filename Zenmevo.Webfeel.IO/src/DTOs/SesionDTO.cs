/*
 * Carries one flat row whose columns come from session, appointment, schema, physical-space,
 * exception and billing data, and converts between that row and the domain models. NewFromCita
 * fills only the appointment columns from a Cita. ToCita rebuilds a Cita with its Agenda, an
 * optional Esquema, patient, specialty and prestación. ToSesion builds a Sesion with at most one
 * exception and exactly one prestación, and GetPrestacion supplies the prestación for both. Yes/no
 * flags travel as "S"/"N" strings or as 0/1 integers. Times of day ride on a DateTime fixed to one
 * base day, of which only TimeOfDay is read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using Newtonsoft.Json;
using Cita = Zenmevo.Webfeel.Models.Turnos.Cita;
using Slot = Zenmevo.Webfeel.Models.Turnos.Slot;

namespace Zenmevo.Webfeel.IO.DTOs
{
    public class SesionDTO
    {
        public int IDSESION
        {
            get;
            set;
        }
        public Int32 PACIENTE
        {
            get;
            set;
        }
        public String PACIENTEENTITYID
        {
            get;
            set;
        }
        public DateTime VIGENCIADESDE
        {
            get;
            set;
        }
        public DateTime VIGENCIAHASTA
        {
            get;
            set;
        }
        public Int32 DIASEMANA
        {
            get;
            set;
        }
        public TimeSpan HORAINICIO
        {
            get;
            set;
        }
        public String IDTIPOPERIODICIDAD
        {
            get;
            set;
        }
        /// <summary>
        /// When not null, ToCita turns this into the Cita's own Especialidad; ToSesion copies it as
        /// is.
        /// </summary>
        public Int32? ESPECIALIDAD
        {
            get;
            set;
        }
        public Int32? SUBESPECIALIDAD
        {
            get;
            set;
        }
        public Int32? SEDE
        {
            get;
            set;
        }
        public Int32? EFECTOR
        {
            get;
            set;
        }
        public DateTime FECHANOVEDAD
        {
            get;
            set;
        }
        public String USUARIO
        {
            get;
            set;
        }
        public Int32 CANTIDADABRINDAR
        {
            get;
            set;
        }
        public String OBSERVACIONES
        {
            get;
            set;
        }
        /// <summary>
        /// ToSesion treats only the value 1 as confirmed; 0, 2 or any other value gives false.
        /// </summary>
        public Int32 CONFIRMADO
        {
            get;
            set;
        }
        public DateTime? VIGENCIADESDERESERVA
        {
            get;
            set;
        }
        public DateTime? VIGENCIAHASTARESERVA
        {
            get;
            set;
        }
        public String OCURRENCIA
        {
            get;
            set;
        }
        public String USU_USUARIO
        {
            get;
            set;
        }
        public DateTime HORA_TO_H
        {
            get;
            set;
        }
        public Int32 SLOTS
        {
            get;
            set;
        }
        public Int32 FORMAATENCION
        {
            get;
            set;
        }
        public Int32 ID_CITA_NUM
        {
            get;
            set;
        }
        public Int32 ID_AGENDA_NUM
        {
            get;
            set;
        }
        /// <summary>
        /// Null means the row has no patient, and ToCita then leaves Pacientes untouched.
        /// </summary>
        public Int32? PAC_PACIENTE_NUM
        {
            get; set;
        }
        public DateTime FECHA_F
        {
            get; set;
        }
        /// <summary>
        /// The date part is a fixed base day; ToCita keeps only the time of day.
        /// </summary>
        public DateTime HORA_H
        {
            get;
            set;
        }
        public Int32? CIT_INTERCONSULTA_NUM
        {
            get; set;
        }
        /// <summary>
        /// ToCita compares with "S" exactly, so "s", "N", null or anything else reads as false;
        /// ESPONTANEA_SN and SOBRETURNO_SN follow the same rule.
        /// </summary>
        public string PRIMERA_VEZ
        {
            get; set;
        }
        public string ESC_ESTADO_CITA
        {
            get; set;
        }
        public DateTime? FechaHora_Estado_DT
        {
            get; set;
        }
        public string ESPONTANEA_SN
        {
            get; set;
        }
        public DateTime? FECHA_REAL_F
        {
            get; set;
        }
        public DateTime? HORA_REAL_H
        {
            get; set;
        }
        /// <summary>
        /// NewFromCita truncates this to at most 15 characters.
        /// </summary>
        public string ORIGEN
        {
            get; set;
        }
        public string PROCEDE
        {
            get; set;
        }
        public string OBSERVACION_CORTA
        {
            get; set;
        }
        public string SOBRETURNO_SN
        {
            get; set;
        }
        public string USU_Usuario
        {
            get; set;
        }
        public string USU_UsuarioNombre
        {
            get; set;
        }
        public int? FormaAtencion
        {
            get; set;
        }
        public SesionExcepcion EXCEPCION
        {
            get; set;
        }
           
        public int idTransaccion
        {
            get; set;
        }
        public string IDClient
        {
            get; set;
        }
        public int? ClientrolID
        {
            get; set;
        }
        /// <summary>
        /// GetPrestacion turns a null here, or in PlanID, into 0.
        /// </summary>
        public int? CoberturaID
        {
            get; set;
        }
        public string IDPlan
        {
            get; set;
        }
        public int? PlanRolID
        {
            get; set;
        }
        public int? PlanID
        {
            get; set;
        }
        /// <summary>
        /// ToCita adds a prestación only when this, IDClient or IDPlan holds non-blank text.
        /// </summary>
        public string ServiceID
        {
            get;
            set;
        }
        /// <summary>
        /// ToCita converts this to invariant text for ExternalID, so 42 becomes "42" and null stays
        /// null.
        /// </summary>
        public int? idCitaExterna
        {
            get; set;
        }
        public int? idCitaRelated
        {
            get; set;
        }
        /// <summary>
        /// Holds a JSON array that ToCita deserializes into MensajeCita items.
        /// </summary>
        public string Mensajeria
        {
            get; set;
        }
        public XDocument XMLData
        {
            get; set;
        }
        public string NroAfiliado
        {
            get;
            set;
        }
        public string ClientDescrip
        {
            get; set;
        }
        public string PlanDescrip
        {
            get; set;
        }

        public int EFE_EFECTOR_NUM { get; set; }
        public int ID_SEDE_NUM { get; set; }
        /// <summary>
        /// ToCita always adds this to the agenda's specialties, even when it is 0.
        /// </summary>
        public int ESP_ESPECIALIDAD { get; set; }
        public int? ESP_ESPECIALIDAD2 { get; set; }
        public int? ESP_ESPECIALIDAD3 { get; set; }
        public string SURNAMESPACIENTE { get; set; }
        public string NAMESPACIENTE { get; set; }
        public string DESCRIPPACIENTE { get; set; }
        public DateTime DOB { get; set; }
        public string SEXO { get; set; }
        public string DESCRIPSEDE { get; set; }
        public string DescripEspecialidad1 { get; set; }
        public string DescripEspecialidad2 { get; set; }
        public string DescripEspecialidad3 { get; set; }
        public string DescripEspecialidadCita { get; set; }
        public string SURNAMESAGENDABLE { get; set; }
        public string NAMESAGENDABLE { get; set; }

        /// <summary>
        /// A value above 0 makes ToCita attach an Esquema built from the schema columns that
        /// follow.
        /// </summary>
        public int ID_ESE_NUM { get; set; }
        public int? DIA_N { get; set; }
        public DateTime? HORA_DESDE_H { get; set; }
        public DateTime? HORA_HASTA_H { get; set; }
        public int? ID_ESPACIO_FISICO_NUM { get; set; }
        public DateTime? VIGENCIA_DESDE_F { get; set; }
        public DateTime? VIGENCIA_HASTA_F { get; set; }
        public int? FRECUENCIA_N { get; set; }
        public int? Sobreturnos { get; set; }
        public DateTime? ConsDesde { get; set; }
        public DateTime? ConsHasta { get; set; }
        public string EF_Descripcion { get; set; }
        public string EF_Codigo { get; set; }
        public int EF_Tipo { get; set; }

        /// <summary>
        /// NewFromCita writes only this recess column, as 0 or 1; ToCita reports a recess when any
        /// of the three is above 0.
        /// </summary>
        public int IDReceso { get; set; }
        public int IDReceso2 { get; set; }
        public int IDReceso3 { get; set; }
        public int IDFeriado { get; set; }


        #region Campos de Tabla SESIONEXCEPCION

        /// <summary>
        /// A value of 0 means the row carries no exception, and ToSesion then adds none.
        /// </summary>
        public int SEXIDSESION { get; set; }
        public string SEXIDTIPOMOTIVOEXCEPCION { get; set; }
        public DateTime SEXVIGENCIADESDE { get; set; }
        public DateTime SEXVIGENCIAHASTA { get; set; }
        public int SEXDIA { get; set; }
        public DateTime SEXHORAINICIO { get; set; }
        public int SEXFACTURABLE { get; set; }
        public int SEXLIQUIDABLE { get; set; }
        public string SEXOBSERVACIONES { get; set; }
        public int SEXPACIENTE { get; set; }
        public int SEXEFECTOR { get; set; }
        public int SEXESPECIALIDAD { get; set; }
        public int SEXSEDE { get; set; }
        #endregion

        public int PrestacionCode { get; set; }
        public string PrestacionDescripcion { get; set; }

        /// <summary>
        /// Returns null for a null cita; cita.Agenda must not be null, since its ID is read
        /// unconditionally.
        /// </summary>
        public static SesionDTO NewFromCita(Cita cita)
        {

            if (cita == null)
                return null;

            // PAC_PACIENTE_NUM takes the first patient's EntRoleID and stays null when Pacientes
            // is null or empty.
            var dto = new SesionDTO
            {
                IDSESION = cita.ID,
                ID_AGENDA_NUM = cita.Agenda.ID,
                PAC_PACIENTE_NUM = cita.Pacientes?.FirstOrDefault()?.EntRoleID
            };

            dto.FECHA_F = cita.Fecha.Date;
            // The time comes from FechaHora and is stored on the base day: an appointment at 14:30
            // gives HORA_H of 14:30 on that day.
            dto.HORA_H = new DateTime(1900, 1, 1).Add(cita.FechaHora.TimeOfDay);
            dto.PRIMERA_VEZ = cita.PrimeraVez ? "S" : "N";
            dto.ESC_ESTADO_CITA = cita.Estado;
            dto.FechaHora_Estado_DT = cita.FechaHora_Estado;
            dto.ESPONTANEA_SN = cita.Espontanea ? "S" : "N";
            dto.FECHA_REAL_F = cita.Fecha_Real;
            // A missing real time stays null instead of becoming midnight.
            dto.HORA_REAL_H = cita.Hora_Real == null ? null : new DateTime(1900, 1, 1).Add(cita.Hora_Real.Value);
            // The null-conditional skips the whole call, including the Length read, when Origen is
            // null; a 20-character value keeps its first 15, and a 10-character value is kept
            // whole.
            dto.ORIGEN = cita.Origen?.Substring(0, Math.Min(15, cita.Origen.Length));
            dto.PROCEDE = cita.Procede;
            dto.OBSERVACION_CORTA = cita.Observacion;
            dto.SOBRETURNO_SN = cita.Sobreturno ? "S" : "N";
            dto.USU_Usuario = cita.Usuario;
            dto.SLOTS = cita.CantSlots;
            dto.FormaAtencion = cita.FormaAtencionId;
            dto.CIT_INTERCONSULTA_NUM = cita.Interconsulta;
            // Only a true value gives 1. A DTO built here carries no agendable, sede, patient-name
            // or billing columns, so ToCita on it yields defaults for those.
            dto.IDReceso = cita.Receso == true ? 1 : 0;

            dto.IDFeriado = cita.EsFeriado == true ? 1 : 0;

            return dto;
        }


        /// <summary>
        /// Reverses the row into a Cita. The agenda always gets exactly one agendable and one sede,
        /// while the schema, patients, specialty and prestación are added only when their key
        /// columns are present.
        /// </summary>
        public Cita ToCita()
        {
            var cita = new Cita
            {
                ID = IDSESION,
                Fecha = FECHA_F,
                Hora = HORA_H.TimeOfDay,
                PrimeraVez = PRIMERA_VEZ == "S",
                Estado = ESC_ESTADO_CITA,
                FechaHora_Estado = FechaHora_Estado_DT,
                Fecha_Real = FECHA_REAL_F,
                Hora_Real = HORA_REAL_H == null ? null : HORA_REAL_H.Value.TimeOfDay,
                Espontanea = ESPONTANEA_SN == "S",
                Sobreturno = SOBRETURNO_SN == "S",
                Usuario = USU_Usuario,
                UsuarioNombre = USU_UsuarioNombre,
                FormaAtencionId = FormaAtencion,
                Receso = IDReceso > 0 || IDReceso2 > 0 || IDReceso3 > 0,
                EsFeriado = IDFeriado > 0,
                Observacion = OBSERVACION_CORTA
            };

            var agenda = new Agenda ()
            {
                ID = ID_AGENDA_NUM,
                Agendables = new List<Agendable>
                {
                    new Agendable
                    {
                        EntRoleID = EFE_EFECTOR_NUM,
                        Names = NAMESAGENDABLE,
                        SurNames = SURNAMESAGENDABLE
                    }
                },
                Sede = new Sede
                {
                    EntRoleID = ID_SEDE_NUM,
                    Description = DESCRIPSEDE,
                }
            };

            // Adds to the collection exposed by the newly built Agenda rather than assigning a new
            // list.
            agenda.Especialidades.Add(new Especialidad
            {
                EntRoleID = ESP_ESPECIALIDAD,
                Description = DescripEspecialidad1
            });


            //Setear esquema en la cita
            if (ID_ESE_NUM > 0)
            {
                // Null schema columns fall back to defaults: a null DIA_N gives 0, and a null
                // start or end time gives midnight.
                var esquema = new Esquema
                {
                    ID = ID_ESE_NUM,
                    DiaSemana = DIA_N.GetValueOrDefault(),
                    HoraDesde = HORA_DESDE_H.GetValueOrDefault().TimeOfDay,
                    HoraHasta = HORA_HASTA_H.GetValueOrDefault().TimeOfDay,
                    EspacioFisico = ID_ESPACIO_FISICO_NUM == null
                        ? null
                        : new EspacioFisico
                        {
                            ID = ID_ESPACIO_FISICO_NUM.GetValueOrDefault(),
                            Descripcion = EF_Descripcion,
                            Codigo = EF_Codigo
                        },
                    DateFrom = VIGENCIA_DESDE_F,
                    DateTo = VIGENCIA_HASTA_F,
                    Frecuencia = FRECUENCIA_N,
                    Sobreturnos = Sobreturnos
                };

                // When a space id exists, the space is rebuilt so it also carries Tipo, formatted
                // with the invariant culture so that 3 becomes "3" under any locale.
                if (ID_ESPACIO_FISICO_NUM != null)
                    esquema.EspacioFisico = new EspacioFisico
                    {
                        ID = ID_ESPACIO_FISICO_NUM.GetValueOrDefault(),
                        Codigo = EF_Codigo,
                        Descripcion = EF_Descripcion,
                        Tipo = EF_Tipo.ToString(CultureInfo.InvariantCulture)
                    };

                cita.Esquema = esquema;
            }

            // AgendaId mirrors Agenda.ID so both refer to the same agenda.
            cita.Agenda = agenda;
            cita.AgendaId = ID_AGENDA_NUM;

            if (PAC_PACIENTE_NUM != null)
            {

                // The single patient is built with the Paciente role and takes its name, birth
                // date and sex from the row.
                cita.Pacientes = new List<Paciente>
                {
                    new Paciente(Roles.Paciente)
                    {
                        EntRoleID = PAC_PACIENTE_NUM.GetValueOrDefault(),
                        SurNames = SURNAMESPACIENTE,
                        Names = NAMESPACIENTE,
                        DOB = DOB,
                        Sexo= SEXO
                    }
                };
            }

            if (ESPECIALIDAD != null)
            {
                cita.Especialidad = new Especialidad
                {
                    EntRoleID = ESPECIALIDAD.GetValueOrDefault(),
                    Description = DescripEspecialidadCita,
                };
            }

            cita.CantSlots = SLOTS;

            // Whitespace-only ids count as blank, so a row with no billing data yields a Cita
            // without a prestación.
            if (!string.IsNullOrWhiteSpace(ServiceID) || !string.IsNullOrWhiteSpace(IDClient) || !string.IsNullOrWhiteSpace(IDPlan))
            {
                cita.Prestaciones = new List<CitaPrestacion> { GetPrestacion() };
            }

            cita.ExternalID = (idCitaExterna != null) ? idCitaExterna.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : null;
            // A null value leaves the Cita's Mensajeria as the Cita constructed it; malformed JSON
            // makes Newtonsoft throw.
            if (Mensajeria != null)
                cita.Mensajeria =
                    JsonConvert.DeserializeObject<IEnumerable<MensajeCita>>(Mensajeria);

            return cita;
        }

        /// <summary>
        /// Builds a Sesion from the session columns. Its Excepciones and Prestaciones are created
        /// as List instances, which lets the casts below add to them. Sobreturnos is set to 0
        /// regardless of the Sobreturnos column.
        /// </summary>
        public Sesion ToSesion()
        {
            var sesion = new Sesion
            {
                IdSesion = IDSESION,
                IdCita = ID_CITA_NUM,
                Paciente = PACIENTE,
                PacienteEntityID = PACIENTEENTITYID,
                VigenciaDesde = VIGENCIADESDE,
                VigenciaHasta = VIGENCIAHASTA,
                DiaSemana = DIASEMANA,
                HoraInicio = HORAINICIO,
                Especialidad = ESPECIALIDAD,
                Subespecialidad = SUBESPECIALIDAD,
                Sede = SEDE,
                Efector = EFECTOR,
                FechaNovedad = FECHANOVEDAD,
                Usuario = USUARIO,
                CantidadABrindar = CANTIDADABRINDAR,
                Observaciones = OBSERVACIONES,
                Confirmado = (CONFIRMADO == 1),
                VigenciaDesdeReserva = VIGENCIADESDERESERVA,
                VigenciaHastaReserva = VIGENCIAHASTARESERVA,
                Ocurrencia = OCURRENCIA,
                FormaDeAtencion = FORMAATENCION,
                Excepciones = new List<SesionExcepcion>(),
                SurnamesPaciente = SURNAMESPACIENTE,
                NamesPaciente = NAMESPACIENTE,
                DescripPaciente = DESCRIPPACIENTE,
                DescripSede = DESCRIPSEDE,
                DescripEspecialidadCita = DescripEspecialidadCita,
                SurNamesAgendable = SURNAMESAGENDABLE,
                NamesAgendable = NAMESAGENDABLE,
                Prestaciones = new List<CitaPrestacion>(),
                IdEsquema = ID_ESE_NUM,
                Frecuencia = FRECUENCIA_N,
                HoraDesde = HORA_DESDE_H,
                HoraHasta = HORA_HASTA_H,
                DateFrom = VIGENCIA_DESDE_F,
                DateTo = VIGENCIA_HASTA_F,
                Sobreturnos = 0,

                IdAgendaNum = ID_AGENDA_NUM
            };

            // The exception is built from the SEX columns whether or not it is kept. The
            // prestación added after it is unconditional, unlike in ToCita, so it is present even
            // when every billing id is blank.
            var sesionExcepcion = new SesionExcepcion
            {
                IdSesion = IDSESION,
                IdSesionExcepcion = SEXIDSESION,
                VigenciaDesde = SEXVIGENCIADESDE,
                VigenciaHasta = SEXVIGENCIAHASTA,
                IdTipoMotivoExcepcion = SEXIDTIPOMOTIVOEXCEPCION,
                Facturable = SEXFACTURABLE == 1,
                Liquidable = SEXLIQUIDABLE == 1,
                Observaciones = SEXOBSERVACIONES
            };

            // The search maps its exception columns to SesionExcepcion, not to these fields, so
            // this one is added only when the fields hold an exception.
            if (SEXIDSESION != 0)
            {
                ((List<SesionExcepcion>)sesion.Excepciones).Add(sesionExcepcion);
            }
            ((List<CitaPrestacion>)sesion.Prestaciones).Add(GetPrestacion());

            // The returned Sesion has exactly one prestación and either zero or one exception.
            return sesion;
        }

        /// <summary>
        /// Each call returns a new CitaPrestacion. idTransaccion becomes its ID, and null coverage
        /// or plan ids become 0 while their text ids and descriptions are copied as they are.
        /// </summary>
        public CitaPrestacion GetPrestacion() => new CitaPrestacion
        {
            ID = idTransaccion,
            Prestacion = new Prestacion { EntityID = ServiceID },
            Cobertura = new Cobertura { EntRoleID = CoberturaID.GetValueOrDefault(), EntityID = IDClient, Description = ClientDescrip },
            Plan = new Plan { EntRoleID = PlanID.GetValueOrDefault(), EntityID = IDPlan, Description = PlanDescrip },
            NroAfiliado = NroAfiliado
        };
    }
}

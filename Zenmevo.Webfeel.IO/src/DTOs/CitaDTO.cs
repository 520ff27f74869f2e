/*
 * Maps between the flat, column-per-field CitaDTO and the Models.Turnos.Cita object graph.
 * NewFromCita fills only a subset of the columns. ToCita reads many more: it rebuilds the agenda
 * with its agendable, sede and up to three especialidades, plus an optional esquema, sesion,
 * paciente, prestacion and mensajeria. So a Cita sent through both directions does not keep names,
 * cancellation data or timing values. Booleans travel as "S"/"N" strings and times of day as
 * DateTime values dated 1900-01-01, and ToCita calls GetPrestacion only when a service, client or
 * plan ID is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Zenmevo.Webfeel.IO.DTOs
{
    public class CitaDTO
    {

		/// <summary>
		/// Returns null for a null input. cita.Agenda must be non-null because its ID is read
		/// without a check, while a null or empty Pacientes list just leaves PAC_PACIENTE_NUM null.
		/// </summary>
		public static CitaDTO NewFromCita(Models.Turnos.Cita cita)
		{
			if (cita == null) return null;
			// HORA_H puts the time of day from FechaHora onto 1900-01-01, so 14:30 becomes
			// 1900-01-01 14:30, while FECHA_F takes the date from Fecha. ORIGEN is cut to its
			// first 15 characters, so a 20-character value keeps 15. IDReceso is 1 unless Receso
			// equals false, and IDFeriado is 1 only when EsFeriado equals true.
			var dto = new CitaDTO
			{
				ID_CITA_NUM = cita.ID,
				ID_AGENDA_NUM = cita.Agenda.ID,
				PAC_PACIENTE_NUM = cita.Pacientes?.FirstOrDefault()?.EntRoleID,
				FECHA_F = cita.Fecha.Date,
				HORA_H = new DateTime(1900, 1, 1).Add(cita.FechaHora.TimeOfDay),
				PRIMERA_VEZ = (cita.PrimeraVez ? "S" : "N"),
				ESC_ESTADO_CITA = cita.Estado,
				FechaHora_Estado_DT = cita.FechaHora_Estado,
				ESPONTANEA_SN = (cita.Espontanea ? "S" : "N"),
				FECHA_REAL_F = cita.Fecha_Real,
				HORA_REAL_H = cita.Hora_Real!=null? new DateTime(1900, 1, 1).Add(cita.Hora_Real.Value) : null,
				ORIGEN =cita.Origen != null && cita.Origen.Length > 15 ? cita.Origen?.Substring(0,15) : cita.Origen,
				PROCEDE = cita.Procede,
				OBSERVACION_CORTA = cita.Observacion,
				SOBRETURNO_SN = (cita.Sobreturno ? "S" : "N"),
				USU_Usuario = cita.Usuario,
				SLOTS = cita.CantSlots,
				FormaAtencion = cita.FormaAtencionId,
				CIT_INTERCONSULTA_NUM = cita.Interconsulta,
				IDReceso = cita.Receso != false ? 1 : 0,
				IDFeriado = cita.EsFeriado == true ? 1 : 0,
				IDSESION = cita.IdSesion,
				VIGENCIA_DESDE_SESION = cita.Sesion_?.VigenciaDesde,
				VIGENCIA_HASTA_SESION = cita.Sesion_?.VigenciaHasta,
				ESTADO_CONFIRMADO_SESION = cita.Sesion_?.Confirmado
			};
			return dto;
		}

		/// <summary>
		/// Flag strings are compared to "S" exactly, so "N", "s" or null give false. Receso is true
		/// when any of the three IDReceso columns is positive. HoraLlegada is set only when
		/// FechaHoraLlegada has a value and the state is "C".
		/// </summary>
		public Models.Turnos.Cita ToCita()
		{
			var model = new Models.Turnos.Cita
			{
				ID = this.ID_CITA_NUM,
				Fecha = FECHA_F,
				Hora = HORA_H.TimeOfDay,
				PrimeraVez = (PRIMERA_VEZ == "S"),
				Estado = ESC_ESTADO_CITA,
				FechaHora_Estado = FechaHora_Estado_DT,
				Fecha_Real = FECHA_REAL_F,
				Hora_Real = HORA_REAL_H?.TimeOfDay,
				Origen = ORIGEN,
				Espontanea = (ESPONTANEA_SN == "S"),
				Sobreturno = (SOBRETURNO_SN == "S"),
				Usuario = USU_Usuario,
				UsuarioNombre = USU_UsuarioNombre,
				UsuarioCancelacion = UsuarioCancelacion,
				UsuarioNombreCancelacion = UsuarioNombreCancelacion,
				MotivoCancelacion = MotivoCancelacion,
				FechaHoraCancelacion = FechaHoraCancelacion,
				FormaAtencionId = FormaAtencion,
				Receso = IDReceso > 0 || IDReceso2 > 0 || IDReceso3 > 0,
				EsFeriado = IDFeriado > 0,
				Observacion = OBSERVACION_CORTA,
				XMLData = XMLData,
				HoraLlegada = FechaHoraLlegada != null && ESC_ESTADO_CITA == "C" ? FechaHoraLlegada.Value.TimeOfDay : null,
				HoraPreconfirmado = HoraPreconfirmado,
				HoraPresente = HoraPresente,
				HoraEnAtencion = HoraEnAtencion,
				HoraAtendido = HoraAtendido,
				DemoraPaciente = DemoraPaciente,
				TiempoEspera = TiempoEspera,
				TiempoConsulta = TiempoConsulta,
				TiempoTotal =TiempoTotal
			};

			// A positive IDSESION requires VIGENCIA_DESDE_SESION, VIGENCIA_HASTA_SESION and DIA_N
			// to have values, since .Value throws InvalidOperationException when any of them is
			// null.
			if (IDSESION > 0)
			{
				model.Sesion_= new Models.Turnos.Sesion
				{
					IdSesion = IDSESION,
					VigenciaDesde = VIGENCIA_DESDE_SESION.Value,
					VigenciaHasta = VIGENCIA_HASTA_SESION.Value,
					DiaSemana = DIA_N.Value,
					Confirmado = ESTADO_CONFIRMADO_SESION,
				};
			}

			// The agenda always gets exactly one agendable and one sede, built from the flat
			// columns even when those were never set and hold 0 or null.
			var ag = new Models.Turnos.Agenda
			{
				ID = this.ID_AGENDA_NUM,
				Agendables = new List<Models.Agendable> {
					new Models.Agendable
					{
						EntRoleID = EFE_EFECTOR_NUM,
						Names = NamesAgendable,
						SurNames = SurNamesAgendable
					}
				},
				Sede = new Models.Sede
				{
					EntRoleID = ID_SEDE_NUM,
					Description = DescripSede
				},
				Frecuencia = FRECUENCIA_AGENDA
			};
			// The first especialidad is added unconditionally, even when ESP_ESPECIALIDAD is 0, so
			// Especialidades must already be non-null once the Agenda is constructed.
			ag.Especialidades.Add(new Models.Especialidad
			{
				EntRoleID = ESP_ESPECIALIDAD,
				Description = DescripEspecialidad1
			});
			// The second and third are added only when non-null and non-zero, so ESP_ESPECIALIDAD2
			// = 0 adds nothing and list order stays first, second, third.
			if(ESP_ESPECIALIDAD2 != null && ESP_ESPECIALIDAD2 != 0)
			{
				ag.Especialidades.Add(new Models.Especialidad
				{
					EntRoleID = ESP_ESPECIALIDAD2.Value,
					Description = DescripEspecialidad2
				});
			}
			if(ESP_ESPECIALIDAD3 != null && ESP_ESPECIALIDAD3 != 0)
			{
				ag.Especialidades.Add(new Models.Especialidad
				{
					EntRoleID = ESP_ESPECIALIDAD3.Value,
					Description = DescripEspecialidad3
				});
			}

			// The esquema is built only for a positive ID_ESE_NUM. A missing DIA_N becomes 0, and
			// a missing start or end hour becomes a zero TimeSpan.
			if (ID_ESE_NUM > 0)
			{
				var esq = new Models.Turnos.Esquema
				{
					ID = ID_ESE_NUM,
					DiaSemana = DIA_N.GetValueOrDefault(),
					HoraDesde = HORA_DESDE_H != null ? HORA_DESDE_H.Value.TimeOfDay : new TimeSpan(),
					HoraHasta = HORA_HASTA_H != null ? HORA_HASTA_H.Value.TimeOfDay : new TimeSpan(),
					EspacioFisico = ID_ESPACIO_FISICO_NUM == null ? null : new Models.Turnos.EspacioFisico
					{
						ID = ID_ESPACIO_FISICO_NUM.Value,
						Descripcion = EF_Descripcion,
						Codigo = EF_Codigo
					},
					DateFrom = VIGENCIA_DESDE_F,
					DateTo = VIGENCIA_HASTA_F,
					Frecuencia = FRECUENCIA_N,
					Sobreturnos = Sobreturnos,
				};
				// Under the same condition as the initializer, this replaces its EspacioFisico
				// with one that also sets Tipo, which is EF_Tipo formatted with the invariant
				// culture, e.g. 3 becomes "3".
				if (ID_ESPACIO_FISICO_NUM != null)
				{
					esq.EspacioFisico = new Models.Turnos.EspacioFisico
					{
						ID = ID_ESPACIO_FISICO_NUM.Value,
						Codigo = EF_Codigo,
						Descripcion = EF_Descripcion,
						Tipo = EF_Tipo.ToString(System.Globalization.CultureInfo.InvariantCulture)
					};
				}
				model.Esquema = esq;
			};
			model.Agenda = ag;
			model.AgendaId = ID_AGENDA_NUM;
			// The patient list is built only when PAC_PACIENTE_NUM has a value; otherwise
			// Pacientes is not assigned here.
			if(PAC_PACIENTE_NUM != null)
			{
				model.Pacientes = new List<Models.Paciente> {
					new Models.Paciente(Models.Enums.Roles.Paciente) {
						EntRoleID = PAC_PACIENTE_NUM.Value,
						SurNames = SurnamesPaciente,
						Names = NamesPaciente,
						DOB = DOB,
						Sexo = Sexo
					}
				};
			}
			// Because the first especialidad was always added above, Any() is true and this block
			// always runs. A non-empty DescripEspecialidadCita overrides the first especialidad's
			// description, and a non-null Especialidad overrides its ID, each on its own. With
			// Especialidad null, DescripEspecialidadCita empty and ESP_ESPECIALIDAD 12, the result
			// uses ID 12 and DescripEspecialidad1.
			if(Especialidad != null || ag.Especialidades.Any())
			{
				var espName = String.IsNullOrEmpty(DescripEspecialidadCita) ?  ag.Especialidades.First().Description : DescripEspecialidadCita;
				var espEnt = Especialidad == null ? ag.Especialidades.First().EntRoleID : Especialidad.Value;
				model.Especialidad = new Models.Especialidad
				{
					EntRoleID = espEnt,
					Description = espName
				};
			}
			model.CantSlots = SLOTS;
			
			// Whitespace-only IDs count as absent; any one non-blank ID produces a single-element
			// Prestaciones list.
			if (!String.IsNullOrWhiteSpace(ServiceID) || !String.IsNullOrWhiteSpace(IDClient) || !String.IsNullOrWhiteSpace(IDPlan))
			{
				model.Prestaciones = new List<Models.Turnos.CitaPrestacion> { GetPrestacion() };
			}
			// Formatted with the invariant culture, so 1234 becomes "1234"; null stays null.
			model.ExternalID = idCitaExterna == null ? null : idCitaExterna.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
			// Mensajeria holds JSON for a sequence of MensajeCita, and malformed JSON makes
			// Newtonsoft throw here, after the rest of the mapping is done.
			if (this.Mensajeria != null)
			{
				model.Mensajeria = Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<Models.Turnos.MensajeCita>>(this.Mensajeria);
			}
			return model;
		}

		/// <summary>
		/// Builds the prestacion from the service, client and plan columns. A null CoberturaID or
		/// PlanID becomes 0, and the string IDs pass through unchanged, blank or not.
		/// </summary>
		public Models.Turnos.CitaPrestacion GetPrestacion()
		{
			var p = new Models.Turnos.CitaPrestacion
			{
				ID = idTransaccion,
				Prestacion = new Models.Prestacion
				{
					EntityID = ServiceID
				},
				Cobertura = new Models.Cobertura
				{
					EntRoleID = CoberturaID.GetValueOrDefault(),
					EntityID = IDClient,
					Description = ClientDescrip
				},
				Plan = new Models.Plan
				{
					EntRoleID = PlanID.GetValueOrDefault(),
					EntityID = IDPlan,
					Description = PlanDescrip
				},
				NroAfiliado = NroAfiliado
			};
			return p;
		}

		public int idTransaccion { get; set; }
		public string IDClient { get; set; }
		public int? ClientrolID { get; set; }
		public int? CoberturaID { get; set; }
		public string IDPlan { get; set; }
		public int? PlanRolID { get; set; }
		public int? PlanID { get; set; }
		public string ServiceID { get; set; }
		public int? idCitaExterna { get; set; } // Es el ID que el cliente utilizo para llamar ej: en clientes que ya usan el agendamiento
		public int? idCitaRelated { get; set; }
		public string Mensajeria { get; set; } 
		public System.Xml.Linq.XDocument XMLData { get; set; }
		public int? Especialidad { get; set; }
		public string NroAfiliado { get; set; }
		public string ClientDescrip { get; set; }
		public string PlanDescrip { get; set; }

		public int ID_CITA_NUM { get; set; }
		public int ID_AGENDA_NUM { get; set; }
		public int EFE_EFECTOR_NUM { get; set; }
		public int ID_SEDE_NUM { get; set; }
		public int ESP_ESPECIALIDAD { get; set; }
		public int? ESP_ESPECIALIDAD2 { get; set; }
		public int? ESP_ESPECIALIDAD3 { get; set; }
		public int FRECUENCIA_AGENDA { get; set; }
		public int? PAC_PACIENTE_NUM { get; set; }
		public string SurnamesPaciente { get; set; }
		public string NamesPaciente { get; set; }
		public DateTime DOB { get; set; }
		public string Sexo { get; set; }
		public DateTime FECHA_F { get; set; }
		/// <summary>
		/// ToCita reads only the time part; NewFromCita stores it on 1900-01-01.
		/// </summary>
		public DateTime HORA_H { get; set; }
		public int? CIT_INTERCONSULTA_NUM { get; set; }
		public string PRIMERA_VEZ { get; set; }
		public string DescripSede { get; set; }
		public string DescripEspecialidad1 { get; set; }
		public string DescripEspecialidad2 { get; set; }
		public string DescripEspecialidad3 { get; set; }
		public string DescripEspecialidadCita { get; set; }
		//El profesional sacado de la agenda
		public string SurNamesAgendable { get; set; }
		public string NamesAgendable { get; set; }

		//ID DE LA TABLA RELACION ENTRE AGENDA Y ESQUEMA
		public int ID_ESE_NUM { get; set; }
		//DIA DE LA SEMNA DEL ESQUEMA
		public int? DIA_N { get; set; }
		public DateTime? HORA_DESDE_H { get; set; }
		public DateTime? HORA_HASTA_H { get; set; }
		//ID DEL CONSULTORIO OBTENIDO DEL ESQUEMA (NO CONFUNDIR CON EL RECURSO FISICO)
		//EN UNA MISMA AGENDA PUEDE HABER MAS DE UN CONSULTORIO (EN ESQUEMAS DISTINTOS, P.EJ. POR DÍA)
		public int? ID_ESPACIO_FISICO_NUM { get; set; }
		public DateTime? VIGENCIA_DESDE_F { get; set; }
		public DateTime? VIGENCIA_HASTA_F { get; set; }
		public int? FRECUENCIA_N { get; set; }
		public int? Sobreturnos { get; set; }
		public DateTime? ConsDesde { get; set; }
		public DateTime? ConsHasta { get; set; }
		public string EF_Descripcion { get; set; }
		public string EF_Codigo { get; set; }
		/// <summary>
		/// Not nullable, so when unset ToCita writes Tipo as "0" for any esquema that has a
		/// physical space.
		/// </summary>
		public int EF_Tipo { get; set; }

		//ESTADO
		public string ESC_ESTADO_CITA { get; set; }
		public DateTime? FechaHora_Estado_DT { get; set; }

		public string ESPONTANEA_SN { get; set; }
		public DateTime? FECHA_REAL_F { get; set; }
		public DateTime? HORA_REAL_H { get; set; }
		public string ORIGEN { get; set; }
		public string PROCEDE { get; set; }

		public string OBSERVACION_CORTA { get; set; }
		public string SOBRETURNO_SN { get; set; }
		public string USU_Usuario { get; set; }
		public string USU_UsuarioNombre { get; set; }
		public int SLOTS { get; set; }
		public int? FormaAtencion { get; set; }

		/// <summary>
		/// ToCita treats the three receso columns as one flag; NewFromCita writes only this one, as
		/// 0 or 1.
		/// </summary>
		public int IDReceso { get; set; }
		public int IDReceso2 { get; set; }
		public int IDReceso3 { get; set; }
		public int IDFeriado { get; set; }
		public int IDSESION { get; set; }
		public DateTime? VIGENCIA_DESDE_SESION { get; set; }
		public DateTime? VIGENCIA_HASTA_SESION { get; set; }
		public bool? ESTADO_CONFIRMADO_SESION { get; set; }
		public DateTime? FechaHoraLlegada { get; set; }

		public string UsuarioCancelacion { get; set; }
		public string UsuarioNombreCancelacion { get; set; }
		public string MotivoCancelacion { get; set; }
		public DateTime? FechaHoraCancelacion { get; set; }

		//Medicion
		public DateTime? HoraPreconfirmado { get; set; }
		public DateTime? HoraPresente { get; set; }
		public DateTime? HoraEnAtencion { get; set; }
		public DateTime? HoraAtendido { get; set; }
		public int? DemoraPaciente { get; set; }
		public int? TiempoEspera { get; set; }
		public int? TiempoConsulta { get; set; }
		public int? TiempoTotal { get; set; }
	}

	/// <summary>
	/// Adds consultorio, sector and validity columns to the inherited DTO; reception, puesto,
	/// consultorio and sector each get their own nullable DateFrom/DateTo pair.
	/// </summary>
	internal class SedeRecepPuestoConsulDTO : Zenmevo.Webfeel.DTOs.SedesRecepcionesPuestosDTO
	{
		public string CodigoConsultorio { get; set; }
		public string ConsultorioDescripcion { get; set; }
		public int ConsultorioID { get; set; }

		public int ConsultorioRelationID { get; set; }
		public DateTime? DateFromRecep { get; set; }
		public DateTime? DateToRecep { get; set; }

		public DateTime? DateFromPuesto { get; set; }
		public DateTime? DateToPuesto { get; set; }

		public DateTime? DateFromConsul { get; set; }
		public DateTime? DateToConsul { get; set; }

		public int SectorId { get; set; }
		public string SectorEntityId { get; set; }
		public DateTime? DateFromSector { get; set; }
		public DateTime? DateToSector { get; set; }
		public string SectorDescrip { get; set; }
		public string SectorTipo { get; set; }
		public string SectorUbicacion { get; set; }
		public int SectorRecepcionRelationID { get; set; }

	}
}

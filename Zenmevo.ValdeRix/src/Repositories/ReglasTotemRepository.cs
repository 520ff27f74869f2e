namespace Zenmevo.ValdeRix.Repositories
{
	using System.Collections.Generic;
	using System.Linq;

	using Zenmevo.ValdeRix.Services;
	using Zenmevo.ValdeRix.Util;

	using Zenmevo.Webfeel.IO;
	using Zenmevo.Webfeel.Models;
	using System;
	using Zenmevo.Webfeel.Models.Models;
	using Newtonsoft.Json;
	using Zenmevo.Webfeel;

	/// <summary>
	/// Repository for check-in kiosk rules. It runs all reads and writes on the connection and
	/// transaction of the DBContext it is given, so they share that unit of work.
	/// </summary>
	public class ReglasTotemRepository : ServiceWithDbContext
	{
		private readonly ReglasTotemIO reglasTotemIO;

		public ReglasTotemRepository(DBContext dBContext)
			: base(dBContext)
		{
			this.reglasTotemIO = new ReglasTotemIO(dBContext.Connection, dBContext.Transaction);
		}

		/// <summary>
		/// Passes its arguments through to the IO layer with no fallback. A null tipo is forwarded
		/// as is.
		/// </summary>
		public IEnumerable<ReglasTotem> GetReglasTotem(int sede, int departamento, EReglaTipo? tipo = null)
		{
			return this.reglasTotemIO.GetReglasTotem(sede, departamento, tipo);
		}

		/// <summary>
		/// Obtiene todas las reglas Totem configuradas
		/// </summary>
		/// <returns>Lista de todas las reglas Totem</returns>
		public IEnumerable<ReglasTotem> GetAllReglasTotem()
		{
			return this.reglasTotemIO.GetAllReglasTotem();
		}

		/// <summary>
		/// Obtiene reglas de tolerancia con búsqueda jerárquica por prioridad de columnas
		/// Si no encuentra reglas específicas, retorna valores por defecto del sistema
		/// </summary>
		/// <param name="sede">Sede (opcional)</param>
		/// <param name="cobertura">Cobertura (opcional)</param>
		/// <param name="plan">Plan (opcional)</param>
		/// <param name="especialidad">Especialidad (opcional)</param>
		/// <param name="clasificacion">Clasificación (opcional)</param>
		/// <param name="agenda">Agenda (opcional)</param>
		/// <returns>Lista con las reglas de tolerancia (específicas o por defecto)</returns>
		public IEnumerable<ReglasTotem> GetReglasTolerancia(
			int? sede = null,
			int? cobertura = null,
			int? plan = null,
			int? especialidad = null,
			string clasificacion = null,
			int? agenda = null)
		{
			// Primero buscar reglas específicas con los parámetros dados
			var reglasEspecificas = this.reglasTotemIO.GetReglasTolerancia(sede, cobertura, plan, especialidad, clasificacion, agenda);

			// Si hay reglas específicas, retornarlas
			if (reglasEspecificas != null && reglasEspecificas.Any())
			{
				// An empty specific result is not final. It falls through to the default rules,
				// and then to the built-in values, so this method never returns an empty list.
				return reglasEspecificas;
			}

			// Si no hay reglas específicas, buscar reglas genéricas (defecto)
			var reglasDefecto = this.reglasTotemIO.GetReglasToleranciaDefecto();
			if (reglasDefecto != null && reglasDefecto.Any())
			{
				// Default rules are used only when no specific rule matched. Specific and default
				// rules are never merged.
				return reglasDefecto;
			}

			// Como último recurso, retornar valores hardcodeados como fallback
			return this.GetReglasToleranciaFallback();
		}

		#region AtencionDemandaEspontanea Methods

		/// <summary>
		/// Obtiene la configuración completa de atención desde una regla con Tipo=100
		/// </summary>
		/// <param name="idAgendaTasy">ID de la agenda de Tasy</param>
		/// <param name="sede">Sede opcional</param>
		/// <returns>Configuración completa o null si no existe regla</returns>
		public ConfiguracionAtencionDemandaEspontanea GetConfiguracionAtencionPorAgenda(int idAgendaTasy, int? sede = null)
		{
			// Buscar Tipo=100 configurado para esta agenda, incluyendo reglas genéricas
			var reglas = this.reglasTotemIO.GetReglasTotemsConGenericos(sede, null, EReglaTipo.IdentificadorAgenda);

			// Returns null rather than throwing, both when the rule type is missing and when no
			// rule matches the agenda.
			if (reglas == null || !reglas.Any())
			{
				return null;
			}

			// Filtrar por agenda específica y deserializar
			foreach (var regla in reglas)
			{
				// Only rules tied to this exact agenda qualify. Rules with a null Agenda are
				// skipped here, even though the query also returned generic rules.
				if (regla.Agenda.HasValue && regla.Agenda.Value == idAgendaTasy && !string.IsNullOrEmpty(regla.Valor))
				{
					try
					{
						// The first rule whose JSON parses wins. Order therefore depends on what
						// the IO query returns.
						return JsonConvert.DeserializeObject<ConfiguracionAtencionDemandaEspontanea>(regla.Valor);
					}
					catch (Exception)
					{
						// Any exception, not only JsonException, is treated as bad rule data, and
						// the loop moves on to the next candidate.
						continue;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Obtiene la configuración completa y la regla relacionada para un tipo de atención específico (Ej. URGENCIAS, GUARDIA, etc)
		/// </summary>
		/// <param name="tipoAtencion">Ej. "URGENCIAS", "GUARDIA"</param>
		/// <param name="sede">Sede del totem actual</param>
		/// <returns>Configuración y reglas encontradas o null</returns>
		public (ReglasTotem ReglaTotem, ConfiguracionAtencionDemandaEspontanea Configuracion) GetConfiguracionPorTipoAtencion(string tipoAtencion, int sede)
		{
			if (string.IsNullOrWhiteSpace(tipoAtencion))
			{
				return (null, null);
			}

			// Trimming happens after the blank check, so "  guardia " still matches. The
			// comparison below ignores case anyway.
			var tipoAtencionUpper = tipoAtencion.ToUpper().Trim();

			var reglas = this.reglasTotemIO.GetReglasTotemsConGenericos(sede, null, EReglaTipo.IdentificadorAgenda);

			if (reglas == null || !reglas.Any())
			{
				return (null, null);
			}

			foreach (var regla in reglas)
			{
				if (!string.IsNullOrEmpty(regla.Valor))
				{
					try
					{
						// Unlike the agenda lookup, only JsonException is caught here. Other
						// exceptions from deserialization propagate to the caller.
						var config = JsonConvert.DeserializeObject<ConfiguracionAtencionDemandaEspontanea>(regla.Valor);
						if (config != null && config.TipoAtencion != null && config.TipoAtencion.Equals(tipoAtencionUpper, System.StringComparison.OrdinalIgnoreCase))
						{
							return (regla, config);
						}
					}
					catch (JsonException)
					{
						continue;
					}
				}
			}

			return (null, null);
		}

		/// <summary>
		/// Valores por defecto hardcodeados como último recurso
		/// </summary>
		private IEnumerable<ReglasTotem> GetReglasToleranciaFallback()
		{
			// Valores por defecto hardcodeados como último recurso
			var reglasFallback = new List<ReglasTotem>
			{
				new ReglasTotem
				{
					// Negative Ids mark these rules as in-memory values. They can never collide
					// with database identities, and passing them to Update or Delete will not
					// touch a stored row.
					Id = -1,
					Descripcion = "Tolerancia Turno Anterior (Fallback)",
					Tipo = EReglaTipo.ToleranciaAnterior,
					Sede = 0,
					Departamento = 0,
					Valor = "45",
					RecepcionDescrip = "",
					Agenda = null
				},
				new ReglasTotem
				{
					Id = -2,
					Descripcion = "Tolerancia Turno Posterior (Fallback)",
					Tipo = EReglaTipo.ToleranciaPosterior,
					Sede = 0,
					Departamento = 0,
					Valor = "90",
					RecepcionDescrip = "",
					Agenda = null
				}
			};

			return reglasFallback;
		}

		#endregion

		#region Guardia Methods

		/// <summary>
		/// Obtiene recepciones configuradas como GUARDIA de una sede
		/// </summary>
		public List<int> GetRecepcionesConGuardia(int sede)
		{
			var reglas = this.reglasTotemIO.GetReglasPorSedeTipo(sede, EReglaTipo.IdentificadorAgenda);

			if (reglas == null || !reglas.Any())
			{
				return new List<int>();
			}

			var recepcionesConGuardia = new List<int>();

			foreach (var regla in reglas)
			{
				if (!string.IsNullOrEmpty(regla.Valor))
				{
					try
					{
						var config = JsonConvert.DeserializeObject<ConfiguracionAtencionDemandaEspontanea>(regla.Valor);
						// Rules at site level (Departamento 0 or less) are ignored, so the list
						// holds only real reception ids.
						if (config != null && config.TipoAtencion != null && config.TipoAtencion.Equals("GUARDIA", System.StringComparison.OrdinalIgnoreCase) && regla.Departamento > 0)
						{
							recepcionesConGuardia.Add(regla.Departamento);
						}
					}
					catch (JsonException)
					{
						continue;
					}
				}
			}

			// Several GUARDIA rules may target the same reception. Distinct keeps each id once.
			return recepcionesConGuardia.Distinct().ToList();
		}

		/// <summary>
		/// Obtiene la configuración de una recepción como GUARDIA
		/// </summary>
		public (ReglasTotem ReglaTotem, ConfiguracionAtencionDemandaEspontanea Configuracion) GetConfiguracionGuardiaPorRecepcion(int sede, int idRecepcion)
		{
			// Buscar TODAS las reglas activas de esta recepción y tipo
			var reglas = this.reglasTotemIO.GetReglasPorSedeTipoDepartamento(sede, EReglaTipo.IdentificadorAgenda, idRecepcion);

			if (reglas == null || !reglas.Any())
			{
				return (null, null);
			}

			// Iterar sobre todas y retornar la que sea tipo GUARDIA
			foreach (var regla in reglas)
			{
				if (!string.IsNullOrEmpty(regla.Valor))
				{
					try
					{
						var config = JsonConvert.DeserializeObject<ConfiguracionAtencionDemandaEspontanea>(regla.Valor);
						
						if (config != null && config.TipoAtencion != null && config.TipoAtencion.Equals("GUARDIA", System.StringComparison.OrdinalIgnoreCase))
						{
							return (regla, config);
						}
					}
					catch (JsonException)
					{
						continue;
					}
				}
			}

			return (null, null);
		}

		#endregion

		#region Sector Methods

		/// <summary>
		/// Verifica si un sector está marcado como ADMISION en una sede (vigente hoy)
		/// </summary>
		public bool EsSectorDeAdmision(int sede, int sectorId)
		{
			// Sector rules store the sector id as text in Valor. The match is exact string
			// equality, so a value like "07" or " 7" will not match 7.
			return GetReglasTotem(sede, 0, EReglaTipo.SectorEsAdmision)
				.FirstOrDefault(r => r.Valor == sectorId.ToString() && (r.Hasta == null || r.Hasta > System.DateTime.Now)) != null;
		}

		/// <summary>
		/// Verifica si un sector está marcado como GUARDIA en una sede (vigente hoy)
		/// </summary>
		public bool EsSectorDeGuardia(int sede, int sectorId)
		{
			return GetReglasTotem(sede, 0, EReglaTipo.SectorEsGuardia)
				.FirstOrDefault(r => r.Valor == sectorId.ToString() && (r.Hasta == null || r.Hasta > System.DateTime.Now)) != null;
		}

		/// <summary>
		/// Obtiene todos los IDs de sectores de una sede según reglas activas
		/// </summary>
		public List<int> GetSectoresDeSede(int sede)
		{
			// Expired rules are dropped first. Valor values that are empty or not numeric are then
			// silently skipped rather than failing.
			return GetReglasTotem(sede, 0, EReglaTipo.SectorEsAdmision)
				.Where(r => r.Hasta == null || r.Hasta > System.DateTime.Now)
				.ToList()
				.Where(r => !string.IsNullOrEmpty(r.Valor))
				.Select(r => int.TryParse(r.Valor, out var id) ? (int?)id : null)
				.Where(id => id.HasValue)
				.Select(id => id.Value)
				.Distinct()
				.ToList();
		}

		#endregion

		#region Backoffice Methods

		public ReglasTotem GetById(int id)
		{
			return this.reglasTotemIO.GetById(id);
		}

		public IEnumerable<ReglasTotem> GetAllForBackoffice(IEnumerable<EReglaTipo> tiposPermitidos = null)
		{
			return this.reglasTotemIO.GetAllForBackoffice(tiposPermitidos);
		}

		/// <summary>
		/// Busca duplicados activos o eliminados
		/// </summary>
		public ReglasTotem FindDuplicate(ReglasTotem regla)
		{
			return this.reglasTotemIO.FindDuplicate(regla);
		}

		public bool IsDeleted(ReglasTotem regla)
		{
			// A rule counts as deleted once its Hasta is now or in the past. An end date in the
			// future still counts as active.
			return regla.Hasta.HasValue && regla.Hasta.Value <= System.DateTime.Now;
		}

		/// <summary>
		/// Reactiva una regla eliminada (Update + Rename)
		/// </summary>
		public ReglasTotem Restore(int id, string updatedBy, string descripcion = null, string recepcionDescrip = null)
		{
			// Restore rewrites description fields. The row is then re-read so the caller gets the
			// stored state.
			this.reglasTotemIO.Restore(id, updatedBy, descripcion, recepcionDescrip);
			return this.reglasTotemIO.GetById(id);
		}

		public ReglasTotem Insert(ReglasTotem regla)
		{
			// A soft-deleted duplicate is revived instead of inserting a second row with the same
			// criteria. An active duplicate is rejected.
			var existente = this.reglasTotemIO.FindDuplicate(regla);

			if (existente != null)
			{
				if (IsDeleted(existente))
				{
					// Reactivar
					return Restore(existente.Id, regla.UpdatedBy, regla.Descripcion, regla.RecepcionDescrip);
				}
				else
				{
					throw new BusinessException($"Ya existe una regla activa con los mismos criterios (ID: {existente.Id})");
				}
			}

			regla.Id = this.reglasTotemIO.Insert(regla);
			return regla;
		}

		public void Update(ReglasTotem regla)
		{
			this.reglasTotemIO.Update(regla);
		}

		public void Delete(int id, string updatedBy = null)
		{
			this.reglasTotemIO.Delete(id, updatedBy);
		}
		public void HardDelete(int id)
		{
			this.reglasTotemIO.HardDelete(id);
		}
		#endregion
	}
}

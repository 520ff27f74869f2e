/*
 * Abstract contract for appointment work against an outside system. It converts appointments in
 * both directions, decides whether schemas must be validated and validates them, lists available
 * specialties and appointments, and says whether external appointments replace local ones. The
 * passed DBContext is kept for subclasses.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class TurnosExternalServices
    {
        protected DBContext WebfeelDbContext { get; }

        public TurnosExternalServices(DBContext webfeelDbContext)
        {
            WebfeelDbContext = webfeelDbContext;
        }

        /// <summary>
        /// ConvertTurno is overloaded three ways: from an external appointment to a Cita, from a
        /// Cita plus location ID to an external one, and from an external numeric ID.
        /// </summary>
        public abstract Cita ConvertTurno(ExternalTurno turnos);

        public abstract ExternalTurno ConvertTurno(Cita turnos, string locacionID);

        public abstract bool HayQueValidarEsquema();

        public abstract IEnumerable<Regla> ValidarEsquema(AgendaEsquemaDia esquema, CriterioExpresoDTO criterios, bool useCollate = false);

        public abstract IEnumerable<Especialidad> GetEspecialidadesDisponiblesBySedeAgendable(int? SedeID = null, int? AgendableID = null);

        /// <summary>
        /// All filters are optional and soloWeb defaults to false, so the minimal call gives only
        /// the date range.
        /// </summary>
        public abstract IEnumerable<Cita> GetTurnosDisponibles(DateTime desde, DateTime hasta, int? sede = null, int? agendable = null, int? especialidad = null, bool soloWeb = false);

        public abstract bool ReemplazaTurnosLocales(Cita turno);

        public abstract ExternalTurno ConvertTurno(int externalID);

        public abstract ExternalTurno Get(string id);
    }
}

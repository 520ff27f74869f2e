/*
 * Abstract contract for appointment adapters. It covers converting between ExternalTurno and Cita
 * in both directions, fetching available slots and specialties, and validating a schedule scheme.
 * The two HayQue methods return false for any adapter that does not override them.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class TurnosExternalServices
    {
        protected DBContext webfeelDbContext { get; }
        public TurnosExternalServices(DBContext webfeelDbContext)
        {
            this.webfeelDbContext = webfeelDbContext;
        }

        /// <summary>
        /// The three ConvertTurno overloads load an ExternalTurno by int ID, map an ExternalTurno
        /// to a Cita, and map a Cita to an ExternalTurno for a given location ID.
        /// </summary>
        public abstract ExternalTurno ConvertTurno(int externalID);
        public abstract Cita ConvertTurno(ExternalTurno turnos);
        public abstract ExternalTurno ConvertTurno(Cita turnos, string locacionID);
        public abstract IEnumerable<Regla> ValidarEsquema(AgendaEsquemaDia esquema, CriterioExpresoDTO criterios, bool useCollate = false);
        public virtual bool HayQueValidarEsquema()
        {
            return false;
        }

        public abstract IEnumerable<Especialidad> GetEspecialidadesDisponiblesBySedeAgendable(int? SedeID = null, int? AgendableID = null);

        public virtual bool HayQueBuscarEspecialidadesDisponibles(int? SedeID = null, int? AgendableID = null)
        {
            return false;
        }

        public abstract IEnumerable<Cita> GetTurnosDisponibles(
            System.DateTime desde,
            System.DateTime hasta,
            int? sede = null,
            int? agendable = null,
            int? especialidad = null,
            bool paraWeb = false);

        public abstract bool ReemplazaTurnosLocales(Cita turno);

        public abstract ExternalTurno Get(string id);
    }
}

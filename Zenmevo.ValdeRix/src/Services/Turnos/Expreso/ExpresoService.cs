using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.Services.Turnos;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.Services.Turnos.Expreso
{
    /// <summary>
    /// Proporciona métodos para expresos de agendas.
    /// </summary>
    public class ExpresoService : ServiceWithDbContext
    {
        /// <summary>
        /// Every public call goes through this processor, so behaviour differs only by the action
        /// and flags passed to it.
        /// </summary>
        private readonly Processor processor;

        public ExpresoService(DBContext dBContext) : base(dBContext) 
        { 
            processor = new Processor(dBContext);
        }

        /// <summary>
        /// Obtiene un expreso de turnos.
        /// </summary>
        /// <param name="criterios">Los criterios de búsqueda.</param>
        /// <param name="forzarReglas">Los id de reglas a forzar en la búsqueda. Si es nulo, no se fuerza ninguna regla.</param>
        /// <param name="sedesView">True, el expreso se obtiene para mostrar en una vista de sedes.</param>
        /// <returns>ExpresoResultadoDTO.</returns>
        public ExpresoResultadoDTO GetExpreso(CriterioExpresoDTO criterios, IEnumerable<int> forzarReglas = null, bool sedesView = false) 
        {
            // Only this overload takes the holiday flag from the criteria. Collation and arrival
            // data stay off.
            return processor.Do(Accion.EXPRESO, criterios, forzarReglas, sedesView, false, false, criterios.IncluirFeriado);
        }
        /// <summary>
        /// Uses the same action as GetAgendaConCitas but applies the forced rules and leaves
        /// holidays excluded.
        /// </summary>
        public ExpresoResultadoDTO GetExpresoConCitas(CriterioExpresoDTO criterios, IEnumerable<int> forzarReglas = null) 
        {
            return processor.Do(Accion.EXPRESO_CON_CITAS, criterios, forzarReglas, false, false, false, false);
        }
        /// <summary>
        /// Passes no forced rules. The caller controls collation, arrival data and holidays.
        /// </summary>
        public ExpresoResultadoDTO GetAgendaConCitas(CriterioExpresoDTO criterios, bool useCollate = false, bool incluirLlegada = false, bool incluirFeriado = false) 
        {
            return processor.Do(Accion.EXPRESO_CON_CITAS, criterios, null, false, useCollate, incluirLlegada, incluirFeriado);
        }
        /// <summary>
        /// Searches for the next free slot, with the sedes view, collation, arrival and holiday
        /// flags all off.
        /// </summary>
        public ExpresoResultadoDTO GetProximoDisponible(CriterioExpresoDTO criterios, IEnumerable<int> forzarReglas = null) 
        {
            return processor.Do(Accion.PROXIMO_DISP, criterios, forzarReglas, false, false, false, false);
        }
    }
}

/*
 * Abstract contract for turning agenda schemas and breaks into external form and back. It also
 * lists agendas, optionally filtered by company or agendable. The DBContext given to the
 * constructor is kept in a protected property for subclasses to query.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class AgendaExternalServices
    {
        protected DBContext webfeelDbContext { get; }

        public AgendaExternalServices(DBContext webfeelDbContext)
        {
            this.webfeelDbContext = webfeelDbContext;
        }

        public abstract IExternalAgenda ConvertAgenda(Esquema esquema, string locacionID);

        public abstract IExternalReceso ConvertirReceso(int agendaID, DateTime desde, DateTime? hasta, string motivo, string clave, string empresaID);

        /// <summary>
        /// Converts a set of external breaks back into local Receso objects, the reverse direction
        /// of the overload above.
        /// </summary>
        public abstract IEnumerable<Receso> ConvertirReceso(IEnumerable<IExternalReceso> recesos);

        public abstract IEnumerable<Agenda> Get(Empresa empresa = null, Agendable agendable = null);
    }
}

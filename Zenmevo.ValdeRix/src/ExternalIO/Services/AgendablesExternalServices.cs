/*
 * Abstract contract for resolving agendables and their sites from external identifiers. The passed
 * DBContext is kept in a protected property for subclasses.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class AgendablesExternalServices
    {
        protected DBContext WebfeelDBContext { get; }

        public AgendablesExternalServices(DBContext webfeelDBContext)
        {
            WebfeelDBContext = webfeelDBContext;
        }

        public abstract Agendable ConvertFromExternal(ExternalAgendable externalAgendable);

        public abstract Agendable GetAgendableByExternalID(ExternalParameters parameters);

        public abstract List<Sede> GetSedesAgendableByExternalParameters(ExternalParameters parameters);
    }
}

/*
 * Disables, on a schedule block, each specialty that cannot take a given service (prestacionId). A
 * specialty with no relations at all is unrestricted, while one that has relations must list this
 * service. Separately, if the agenda's agendable has an exclusion for the service, every specialty
 * is disabled.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Relations;

namespace Zenmevo.ValdeRix.Services.Turnos
{
    public class RelacionEspecialidadPrestacion
    {
        public static void ValidarRelaciones(AgendaEsquema esquema, string prestacionId, IEnumerable<EntityRelationWithRoles> relacionesEspecialidadPrestacion, IEnumerable<EntityRelationWithRoles> exclusionesAgendablePrestacion)
        {
            foreach (var especialidad in esquema.Agenda.Especialidades)
            {
                // Single throws unless the agenda has exactly one agendable.
                if ((relacionesEspecialidadPrestacion.Any(ep => ep.EntRoleID == especialidad.EntRoleID) &&
                    !relacionesEspecialidadPrestacion.Any(ep => ep.EntityRelatedID == prestacionId && ep.EntRoleID == especialidad.EntRoleID)) ||
                    exclusionesAgendablePrestacion.Any(ap => ap.EntityRelatedID == prestacionId && ap.EntRoleID == esquema.Agenda.Agendables.Single().EntRoleID)
                   )
                {
                    esquema.InhabilitarEspecialidad(especialidad.EntRoleID);
                }
            }
        }
    }
}

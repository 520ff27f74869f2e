/*
 * Ties the generic EntityRole access to the EspacioFisicoQX role, always reading descriptions from
 * the DESCRIPCION field of the consolidated XML. Each method supplies the role and that field name
 * and passes its own arguments on to the matching base method. Filtering, ordering and paging
 * therefore follow the base class rules.
 */
using System.Collections.Generic;
using System.Data;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.Webfeel.IO
{
    public class EspacioFisicoQXIO : EntityRoleIO<EspacioFisicoQX>
    {
        public EspacioFisicoQXIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
            
        }

        public IEnumerable<EspacioFisicoQX> GetAll()
        {
            // Calling GetAll() with no arguments picks this overload over the one with an optional
            // list. Both apply no company filter when the list is null.
            return GetAll(Roles.EspacioFisicoQX, "DESCRIPCION", null, null);
        }

        public IEnumerable<EspacioFisicoQX> GetAll(IEnumerable<string> Empresas = null)
        {
            return GetAll(Roles.EspacioFisicoQX, "DESCRIPCION", Empresas, null);
        }

        public EspacioFisicoQX Get(int entRoleID)
        {
            return Get(entRoleID, "DESCRIPCION");
        }

        public IEnumerable<EspacioFisicoQX> Search(string Descripcion = null)
        {
            return Search(Roles.EspacioFisicoQX, "DESCRIPCION", Descripcion);
        }

        public PagedList<EspacioFisicoQX> Search(int start, int limit, string Descripcion = null, RangoFechas rangoFechas = null, string sort = null, string dir = null)
        {
            // The company list and the join are passed as null, so the paged search narrows only
            // by description and dates.
            return Search(Roles.EspacioFisicoQX, "DESCRIPCION", start, limit, Descripcion, null, rangoFechas, null, sort, dir);
        }
    }
}

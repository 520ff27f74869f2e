/*
 * Reads groups stored as entity-role rows by forwarding the Grupos role and a field name to the
 * EntityRoleIO base, with the same kinds of lookups EspecialidadIO offers.
 */
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public class GrupoIO : EntityRoleIO<Grupo>
    {
        public GrupoIO(IDbConnection connection, IDbTransaction transaction = null) 
            : base(connection, transaction) { }

        public IEnumerable<Grupo> GetAll()
        {
            return GetAll(Roles.Grupos, "DESCRIPCION");
        }
        public IEnumerable<Grupo> GetAll(IEnumerable<string> Empresas = null)
        {
            return GetAll(Roles.Grupos, "DESCRIPCION", Empresas);
        }
        public Grupo Get(int entRoleID)
        {
            return Get(entRoleID, "DESCRIPCION");
        }
        public IEnumerable<Grupo> GetMany(IEnumerable<string> entityIDs)
        {
            // This base overload takes the role before the field name. The field name comes from
            // Enums.GetCampoDescripByType for Grupo instead of a literal string.
            return GetMany(entityIDs, Roles.Grupos, Enums.GetCampoDescripByType(typeof(Grupo)));
        }
        public IEnumerable<Grupo> SearchByExternalID(string ExternalID, string EmpresaID, string Descripcion = null)
        {
            // Matches on the NAME field, whereas the other searches in this class use DESCRIPCION.
            return SearchByExternalID(Roles.Grupos, "NAME", ExternalID, EmpresaID, Descripcion);
        }
        public IEnumerable<Grupo> Search(string Descripcion = null)
        {
            return Search(Roles.Grupos, "DESCRIPCION", Descripcion);
        }
        public PagedList<Grupo> Search(int start, int limit, string Descripcion = null, RangoFechas rangoFechas = null, string sort = null, string dir = null)
        {
            return Search(Roles.Grupos, "DESCRIPCION", start, limit, Descripcion, null, rangoFechas, null, sort, dir);
        }
    }
}

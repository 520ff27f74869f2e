using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using System.Collections.Generic;
using System.Data;
namespace Zenmevo.Webfeel.IO
{
    public class GrupoEspecialidadIO : EntityRoleIO<GrupoEspecialidades>
    {
        public GrupoEspecialidadIO(IDbConnection connection, IDbTransaction transaction = null) 
            : base(connection, transaction) { }

        /// <summary>
        /// Obtiene todas las GrupoEspecialidades
        /// </summary>
        /// <returns></returns>
        public IEnumerable<GrupoEspecialidades> GetAll()
        {
            // Specialty groups are read with the GrupoEspecialidades role.
            return GetAll(Roles.GrupoEspecialidades, "DESCRIPCION");
        }
    }
}

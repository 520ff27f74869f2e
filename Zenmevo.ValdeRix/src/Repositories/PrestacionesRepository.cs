/*
 * Prestacion records are read and written through a PrestacionIO bound to the DBContext's
 * connection and transaction, mostly as awaited pass-through calls. GetFilterPrestaciones adds a
 * fallback. With no filter given, or when the filtered query finds nothing, it returns every
 * record that has a description. Insert fills a missing EntityID before handing the object to
 * PrestacionIO. Update fills a missing Description from the record's XML first.
 */
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.General;
using System.Linq;
using System.Xml.XPath;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using System;

namespace Zenmevo.ValdeRix.Repositories
{
    public class PrestacionesRepository : ServiceWithDbContext
    {
        private readonly PrestacionIO prestacionIO;


        public PrestacionesRepository(DBContext dBContext) : base(dBContext)
        {
            prestacionIO = new PrestacionIO(dBContext.Connection, dBContext.Transaction);
        }

        public async Task<Prestacion> Get(string EntityID)
        {
            return await prestacionIO.Get(EntityID).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Prestacion>> GetMany(IEnumerable<string> EntityIDs)
        {
            return await prestacionIO.GetMany(EntityIDs).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Prestacion>> GetManyByDescription(IEnumerable<string> EntityIDs, string Descripcion)
        {
            return await prestacionIO.GetManyByDescription(EntityIDs, Descripcion).ConfigureAwait(false);
        }

        public Prestacion GetPrestacion(string EntityID)
        {
            return prestacionIO.GetPrestacion(EntityID);
        }

        /// <summary>
        /// The clause text is passed to PrestacionIO unchanged.
        /// </summary>
        public async Task<IEnumerable<Prestacion>> GetAllWithWhere(string clausulaWhere)
        {
            return await prestacionIO.GetAllWithWhere(clausulaWhere).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Prestacion>> GetAll()
        {
            return await prestacionIO.GetAll().ConfigureAwait(false);
        }

        public async Task<IEnumerable<Prestacion>> GetFilterPrestaciones(int? sedeID, int? EspecialidaID, int? AgendableID, DateTime? FechaHora)
        {
            // All four filters null means no filtering: the full list of records with a non-null
            // Description is returned.
            if (!sedeID.HasValue && !EspecialidaID.HasValue && !AgendableID.HasValue && !FechaHora.HasValue)
            {
                return await prestacionIO.GetAllWithWhere("WHERE [Description] IS NOT NULL").ConfigureAwait(false);
            }
            else
            {
                var response = await prestacionIO.GetFilterPrestaciones(sedeID, EspecialidaID, AgendableID, FechaHora).ConfigureAwait(false);
                // Example: sedeID 3 with no matching rows gives an empty response. The caller then
                // gets the same full list as in the unfiltered case, not an empty result.
                if (!response.Any()) return await prestacionIO.GetAllWithWhere("WHERE [Description] IS NOT NULL").ConfigureAwait(false);
                return response;
            }
        }

        public async Task<PagedList<Prestacion>> GetAll(int start, int limit, string sort = null, string dir = null)
        {
            return await prestacionIO.GetAll(start, limit, sort, dir);
        }

        public async Task<IEnumerable<Prestacion>> Search(int? Code = null, string Description = null, string mnemotecnico = null)
        {
            return await prestacionIO.Search(Code, Description, mnemotecnico).ConfigureAwait(false);
        }

        public async Task<PagedList<Prestacion>> Search(int start, int limit, int? code = null, string Desciption = null, string mnemotecnico = null, string sort = null, string dir = null)
        {
            return await prestacionIO.Search(start, limit, code, Desciption, mnemotecnico, sort, dir).ConfigureAwait(false);
        }


        public async Task<Prestacion> Insert(Prestacion prestacion)
        {
            if (prestacion == null) throw new ArgumentNullException(nameof(prestacion));
            // A GUID is generated only when the caller did not supply an EntityID.
            prestacion.EntityID = prestacion.EntityID ?? Guid.NewGuid().ToString();
            // The object returned by PrestacionIO replaces the argument and is what the caller
            // receives.
            prestacion = await prestacionIO.Insert(prestacion).ConfigureAwait(false);
            return prestacion;
        }
        public async Task<Prestacion> Update(Prestacion prestacion)
        {
            if (prestacion == null) throw new ArgumentNullException(nameof(prestacion));

            if (prestacion.Description == null)
            {
                // Description is taken from the procedimiento_descripcion element under the
                // atributos root. If XMLData is null or the element is missing, Description stays
                // null.
                prestacion.Description = prestacion.XMLData?.XPathSelectElement("/atributos/procedimiento_descripcion")?.Value;
            }
            prestacion = await prestacionIO.Update(prestacion).ConfigureAwait(false);
            return prestacion;

        }
    }
}

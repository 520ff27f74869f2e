/*
 * Reads and writes companies through EmpresaIO. After a read, AppConfig.Mappers.EmpresaParseXML
 * turns each company's consolidated XML into fields; before a write, EmpresaGenerateXML rebuilds
 * that XML. Every IO object here is built on the caller's connection and transaction. Only
 * SearchByCUIT caches, in a static per-CUIT dictionary guarded by a lock, with entries that live
 * one day.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Collections.Generic;
using System.Linq;
using UtilRoles = Zenmevo.Webfeel.Models.Enums.Roles;

namespace Zenmevo.ValdeRix.Repositories
{
    public class EmpresasRepository : ServiceWithDbContext
    {
        private readonly EmpresaIO empresaIO;
        private static object _cacheLock = new object();
        /// <summary>
        /// Keyed by CUIT. An entry is removed only when a lookup finds it expired, so entries that
        /// are never requested again stay in memory.
        /// </summary>
        private static Dictionary<string, (IEnumerable<Empresa> data, DateTime expiration)> mappedEmpresaCache
            = new Dictionary<string, (IEnumerable<Empresa> data, DateTime expiration)>();

        public EmpresasRepository(DBContext dBContext) : base(dBContext)
        {
            empresaIO = new EmpresaIO(dBContext.Connection, dBContext.Transaction);
        }

        public void Update(Empresa empresa)
        {
            if (empresa == null)
                throw new ArgumentNullException(nameof(empresa));

            EmpresaIO io = new EmpresaIO(_dbContext.Connection, _dbContext.Transaction);

            //Generar xml
            empresa.ConsolidatedXml = AppConfig.Mappers.EmpresaGenerateXML(empresa);
            //guardar
            io.Update(empresa);
        }

        public IEnumerable<Empresa> GetMany(IEnumerable<int> empresasIds)
        {
            return empresaIO.GetMany(empresasIds, Enums.GetCampoDescripByType(typeof(Empresa)));
        }

        public Empresa Insert(Empresa empresa)
        {
            if (empresa == null)
                throw new ArgumentNullException(nameof(empresa));

            //asignar GUID ID
            empresa.EntityID = empresa.EntityID ?? Guid.NewGuid().ToString();

            EmpresaIO io = new EmpresaIO(_dbContext.Connection, _dbContext.Transaction);
            // Like EntityID, which was kept when already set and given a new GUID only when null,
            // XML supplied by the caller is kept and generated only when missing.
            if (empresa.ConsolidatedXml == null)
            {
                //Generar xml
                empresa.ConsolidatedXml = AppConfig.Mappers.EmpresaGenerateXML(empresa);
            }

            // guardar
            io.Insert(empresa);

            return empresa;
        }

        public IEnumerable<Empresa> GetAll()
        {
            IEnumerable<Empresa> EmpresaMapped = empresaIO.GetAll();
            return AppConfig.Mappers.EmpresaParseXML(EmpresaMapped);
        }

        public PagedList<Empresa> GetAll(int start, int limit, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            var result = empresaIO.GetAll(UtilRoles.Empresa, Enums.GetCampoDescripByType(typeof(Empresa)),
                start, limit, null, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), sort, dir);
            // The page's Items are replaced with a materialized parsed list. The returned
            // PagedList otherwise stays as EmpresaIO built it.
            result.Items = AppConfig.Mappers.EmpresaParseXML(result.Items).ToList();
            return result;
        }

        public PagedList<Empresa> Search(int start, int limit, string desc = null, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            var result = empresaIO.Search(UtilRoles.Empresa, Enums.GetCampoDescripByType(typeof(Empresa)),
                start, limit, desc, null, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), null, sort, dir);
            result.Items = AppConfig.Mappers.EmpresaParseXML(result.Items).ToList();
            return result;
        }

        public Empresa Get(int EntRoleID)
        {
            Empresa EmpresaMapped = empresaIO.Get(EntRoleID, Enums.GetCampoDescripByType(typeof(Empresa)));
            // The mapper's return value is discarded; the method returns the object EmpresaIO
            // produced.
            AppConfig.Mappers.EmpresaParseXML(EmpresaMapped);
            return EmpresaMapped;
        }

        public Empresa Get(string EntityID)
        {
            // SingleOrDefault yields null when no row matches, and the mapper then receives that
            // null. It throws InvalidOperationException if several rows share the EntityID.
            Empresa EmpresaMapped = empresaIO.GetByEntityID((int)UtilRoles.Empresa, EntityID, Enums.GetCampoDescripByType(typeof(Empresa))).SingleOrDefault();
            AppConfig.Mappers.EmpresaParseXML(EmpresaMapped);
            return EmpresaMapped;
        }

        /// <summary>
        /// Reads and writes the dictionary under the lock. A
        /// null cuit makes TryGetValue throw.
        /// </summary>
        public IEnumerable<Empresa> SearchByCUIT(string cuit)
        {
            //Buscar en cache
            (IEnumerable<Empresa> data, DateTime expiration) cachedData;
            bool found;
            lock (_cacheLock)
            {
                found = mappedEmpresaCache.TryGetValue(cuit, out cachedData);
            }
            if (found)
            {
                // An entry still counts as valid at the exact moment of its expiration, because
                // the test uses <=.
                if (DateTime.Now <= cachedData.expiration)
                {
                    return cachedData.data; //Cache hit
                }
                else
                {
                    //Eliminar de cache
                    lock (_cacheLock)
                    {
                        mappedEmpresaCache.Remove(cuit);
                    }
                }
            }

            //Cache miss
            var empresaMapped = empresaIO.SearchByCUIT(cuit);
            // The lock is not held during the query. Two threads that miss on the same CUIT
            // therefore both query, and the later write to the dictionary wins.
            AppConfig.Mappers.EmpresaParseXML(empresaMapped);

            //Agregar a cache
            lock (_cacheLock)
            {
                // Stores whatever EmpresaIO returned for one day from now. An entry written at
                // 09:00 is served until 09:00 the next day.
                mappedEmpresaCache[cuit] = (empresaMapped, DateTime.Now.AddDays(1));
            }

            return empresaMapped;
        }
    }
}

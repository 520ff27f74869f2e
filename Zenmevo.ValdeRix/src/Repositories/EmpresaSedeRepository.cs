/*
 * Keeps an in-process, time-limited cache of companies (Empresa) and their sites (Sede). The cache
 * lives in static fields, so every instance shares it, and each kind is indexed both by EntityID
 * string and by EntRoleID number. Every public read first calls LoadCache. When the cache is empty
 * or past its expiry, LoadCache rebuilds all four dictionaries under a lock through DoLoadCache.
 * DoLoadCache turns the company-site rows from EmpresaSedeIO into linked objects: each company
 * lists its sites, and each site lists the EntityIDs of its companies. readXml fills the company
 * fields from each company's consolidated XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Models;
using System.Xml.XPath;
using Zenmevo.Webfeel.Models.General;
using UtilRoles = Zenmevo.Webfeel.Models.Enums.Roles;
using System.Diagnostics.CodeAnalysis;
using Zenmevo.Webfeel.IO;
using System.Linq.Expressions;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.DTOs;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.Repositories
{
    public class EmpresaSedeRepository : ServiceWithDbContext
    {
        /// <summary>
        /// Minutes a load stays valid. The field is static, so the value given to the first
        /// constructor holds for the rest of the process.
        /// </summary>
        private static int? CacheExpiration = null;
        /// <summary>
        /// Starts at the moment the type is first used. The first load is forced by
        /// empresasEntityID being null, not by this value.
        /// </summary>
        private static DateTime CacheExpiry = DateTime.Now;
        private static readonly object syncRoot = new object();

        //Data en cache
        private static Dictionary<string, Empresa> empresasEntityID = null;
        private static Dictionary<int, Empresa> empresasEntRoleID = null;

        /// <summary>
        /// Sites are indexed the same two ways as companies, and all four dictionaries are replaced
        /// together on each load.
        /// </summary>
        private static Dictionary<string, Sede> sedesEntityID = null;
        private static Dictionary<int, Sede> sedesEntRoleID = null;

        private readonly EmpresaSedeIO empresaSedeIO;

        public EmpresaSedeRepository(DBContext dBContext, int cacheExpiration = 10) : base(dBContext)
        {
            //configurar cache
            CacheExpiration = CacheExpiration ?? cacheExpiration;

            empresaSedeIO = new EmpresaSedeIO(dBContext.Connection, dBContext.Transaction);
        }

        public IEnumerable<Empresa> GetAll(bool useCollate = false)
        {
            // useCollate only reaches the database when this call triggers a load. On a fresh
            // cache, the data loaded earlier is returned, with whatever flag that load used.
            LoadCache(useCollate);
            return empresasEntityID.Values.AsEnumerable();
        }

        public IEnumerable<Empresa> Search(string desc = null, DateTime? desde = null, DateTime? hasta = null)
        {
            LoadCache();
            // desc matches as a case-insensitive substring of Description. A bound left null is
            // ignored. Otherwise a company passes when its DateFrom is null or not earlier than
            // desde, and its DateTo is null or not earlier than hasta. A company whose DateFrom
            // falls before desde is dropped.
            return empresasEntityID.Values
                .Where(e => (desc == null || e.Description.ToLowerInvariant().Contains(desc.ToLowerInvariant())) &&
                (e.DateFrom == null || e.DateFrom >= desde || desde == null) &&
                (e.DateTo == null || e.DateTo >= hasta || hasta == null));
        }

        public Empresa Get(int EntRoleID)
        {
            LoadCache();
            // The indexer throws KeyNotFoundException for an unknown ID; this method never returns
            // null.
            return empresasEntRoleID[EntRoleID];
        }

        public Empresa Get(string EntityID)
        {
            LoadCache();
            return empresasEntityID[EntityID];
        }

        public IEnumerable<Sede> GetSedes()
        {
            LoadCache();
            return sedesEntityID.Values.AsEnumerable();
        }

        public IEnumerable<Sede> GetSedesByEmpresa(string EntityID, bool useCollate = false)
        {
            LoadCache(useCollate);
            // Returns the company's own cached Sedes list, not a copy. An unknown EntityID throws
            // KeyNotFoundException.
            return empresasEntityID[EntityID].Sedes;
        }

        public Sede GetSede(int EntRoleID)
        {
            LoadCache();
            return sedesEntRoleID[EntRoleID];
        }

        public Sede GetSede(string EntityID)
        {
            LoadCache();
            return sedesEntityID[EntityID];
        }

        public Dictionary<string, Empresa> GetDictionary()
        {
            LoadCache();
            // Hands out the cached dictionary itself. A later reload replaces the field but not
            // this instance, so the caller keeps the older data.
            return empresasEntityID;
        }

        public IEnumerable<Empresa> GetByFilter(IEnumerable<string> EntityIDs)
        {
            LoadCache();
            // A null list, or one containing "*", means all companies. Otherwise Select is
            // deferred, so an unknown ID throws KeyNotFoundException only when the result is
            // enumerated. Order and duplicates follow the input list.
            if (EntityIDs != null && !EntityIDs.Contains("*"))
            {
                return EntityIDs.Select(k => empresasEntityID[k]);
            }
            else
            {
                return empresasEntityID.Values;
            }
        }

        public IEnumerable<Empresa> GetBySede(int SedeERID, bool useCollate = false)
        {
            LoadCache(useCollate);
            // The site lookup runs immediately and throws for an unknown SedeERID. The companies
            // come back in dictionary order, not in the order of EmpresaEntityIDs.
            var empresaERIDs = sedesEntRoleID[SedeERID].EmpresaEntityIDs;
            return empresasEntityID.Where(x => empresaERIDs.Contains(x.Key)).Select(x => x.Value);
        }

        public IEnumerable<Empresa> GetBySede(string SedeEntityID)
        {
            LoadCache();
            var empresaEIDs = sedesEntityID[SedeEntityID].EmpresaEntityIDs;
            return empresasEntityID.Where(x => empresaEIDs.Contains(x.Key)).Select(x => x.Value);
        }

        private void LoadCache(bool useCollate = false)
        {
            // Double-checked test. The outer check skips the lock on the common path. The repeat
            // inside the lock stops a waiting thread from reloading right after another thread
            // finished.
            if (empresasEntityID == null || CacheExpiry < DateTime.Now)
            {
                lock (syncRoot)
                {
                    if (empresasEntityID == null || CacheExpiry < DateTime.Now)
                    {
                        DoLoadCache(useCollate);
                        // Expiry is set after the load ends, so it counts from load completion. If
                        // DoLoadCache throws, the old data and expiry stay in place and the next
                        // call tries again.
                        CacheExpiry = DateTime.Now.AddMinutes((int)CacheExpiration);
                    }
                }
            }
        }

        /// <summary>
        /// The dictionaries are built in locals and each field is replaced only once filled, so a
        /// reader outside the lock never sees a partly loaded dictionary during a reload.
        /// </summary>
        public void DoLoadCache(bool useCollate = false)
        {
            // Each row pairs one company with one site. A company with three sites appears in
            // three rows, and a site shared by two companies appears in two.
            IEnumerable<EmpresaSedeDTO> empresasConSede = empresaSedeIO.GetEmpresasConSede(useCollate);

            var empresasEntityID = new Dictionary<string, Empresa>();
            var empresasEntRoleID = new Dictionary<int, Empresa>();

            var sedesEntityID = new Dictionary<string, Sede>();
            var sedesEntRoleID = new Dictionary<int, Sede>();

            foreach (var empresaConSede in empresasConSede)
            {
                //cargar Empresa
                string empKey = empresaConSede.EntityID;
                Empresa empData;
                // TryGetValue lets repeated rows for the same company reuse the first object. Two
                // different EntityIDs with the same EntRoleID would make the second Add throw
                // ArgumentException.
                if (!empresasEntityID.TryGetValue(empKey, out empData))
                {
                    empData = new Empresa
                    {
                        EntRoleID = empresaConSede.EntRoleID,
                        EntityID = empKey,
                        ConsolidatedXml = empresaConSede.EmpresaXmlData,
                        Sedes = new List<Sede>()
                    };
                    readXml(empData);
                    empresasEntityID.Add(empData.EntityID, empData);
                    empresasEntRoleID.Add(empData.EntRoleID, empData);
                }

                //cargar Sede
                string sedeKey = empresaConSede.SedeEntityID;
                Sede sedeData;
                if (!sedesEntityID.TryGetValue(sedeKey, out sedeData))
                {
                    sedeData = new Sede
                    {
                        EntityID = empresaConSede.SedeEntityID,
                        EntRoleID = empresaConSede.SedeEntRoleID,
                        ConsolidatedXml = empresaConSede.SedeXmlData,
                        EmpresaEntityIDs = new List<string>(),
                    };
                    // A site is created by the first row that meets it; later companies sharing
                    // the site get their ID added to EmpresaEntityIDs and the site to their Sedes.
                    AppConfig.Mappers.SedeParseXML(sedeData);

                    ((List<string>)sedeData.EmpresaEntityIDs).Add(empData.EntityID);
                    empData.Sedes.Add(sedeData);
                    sedesEntityID.Add(sedeData.EntityID, sedeData);
                    sedesEntRoleID.Add(sedeData.EntRoleID, sedeData);
                }
                else if (!sedeData.EmpresaEntityIDs.Contains(empData.EntityID))
                {
                    ((List<string>)sedeData.EmpresaEntityIDs).Add(empData.EntityID);
                    // The Contains test above stops a company-site pair that appears in several
                    // rows from being linked twice.
                    empData.Sedes.Add(sedeData);
                }
            }

            EmpresaSedeRepository.sedesEntityID = sedesEntityID;
            EmpresaSedeRepository.sedesEntRoleID = sedesEntRoleID;
            EmpresaSedeRepository.empresasEntRoleID = empresasEntRoleID;
            // empresasEntityID is assigned last because it is the field LoadCache tests for null.
            EmpresaSedeRepository.empresasEntityID = empresasEntityID;
        }

        #region Helpers

        /// <summary>
        /// Fills Description, RazonSocial, ConnectionString and BD from fixed paths under the
        /// INSTANCIAS root. A missing element leaves that property null through ?. instead of
        /// throwing. A null company is returned as null.
        /// </summary>
        public static Empresa readXml(Empresa empresa)
        {
            if (empresa != null)
            {
                empresa.Description = empresa.ParseConsolidatedXml.XPathSelectElement("/INSTANCIAS/DENOMINACION")?.Value;
                empresa.RazonSocial = empresa.ParseConsolidatedXml.XPathSelectElement("/INSTANCIAS/RAZ_SOC")?.Value;
                empresa.ConnectionString = empresa.ParseConsolidatedXml.XPathSelectElement("/INSTANCIAS/ConnectionString")?.Value;
                empresa.BD = empresa.ParseConsolidatedXml.XPathSelectElement("/INSTANCIAS/BD")?.Value;
                empresa.Domicilio = Domicilio.NewFromConsolidatedXml(empresa.ConsolidatedXml, "INSTANCIAS");
            }
            return empresa;
        }

        public static IEnumerable<Empresa> readXml(IEnumerable<Empresa> empresas)
        {
            // Updates each item in place and returns the same sequence object rather than a new
            // list.
            foreach (var item in empresas)
            {
                readXml(item);
            }
            return empresas;
        }
        #endregion Helpers

    }

}

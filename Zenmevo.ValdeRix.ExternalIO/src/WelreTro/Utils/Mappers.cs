/*
 * Resolves an external specialty ID to a Webfeel Especialidad for a company, using a cache shared
 * by all instances. Each lookup first refreshes that company's entries when they are missing or at
 * least 24 hours old, then reads the dictionary under the same lock. Refreshing drops the
 * company's old keys, loads its entity relations and the related specialties from the repository,
 * and stamps the time only after the load completes.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace Zenmevo.ValdeRix.ExternalIO.WelreTro.Utils
{
    internal class Mappers
    {
        private readonly WebfeelRepository _webfeelRepository;
        public Mappers(DBContext DBContext)
        {
            _webfeelRepository = new WebfeelRepository(DBContext);
            
        }

        /// <summary>
        /// Static, so every Mappers instance shares these entries and timestamps; all reads and
        /// writes go through SyncCache.
        /// </summary>
        private static Dictionary<(string empresaID, string externalID), Especialidad> EspecialidadesWebfeel = new Dictionary<(string, string), Especialidad>();
        private static Dictionary<string, DateTime> LastUpdateByEmpresa = new Dictionary<string, DateTime>();
        private static readonly Object SyncCache = new Object();


        /// <summary>
        /// On first sight of a company it records MinValue, so the next check also reports stale
        /// until a load finishes. This method writes to the dictionary, so it takes the lock
        /// itself.
        /// </summary>
        private bool ShouldRefreshCache(string EmpresaId)
        {
            lock (SyncCache)
            {
                if (!LastUpdateByEmpresa.ContainsKey(EmpresaId))
                {
                    LastUpdateByEmpresa[EmpresaId] = DateTime.MinValue;
                    return true;
                }

                return (DateTime.Now.Subtract(LastUpdateByEmpresa[EmpresaId]).TotalHours >= 24);
            }
        }
        /// <summary>
        /// Double-checked: the first ShouldRefreshCache takes the lock only briefly and skips the
        /// reload when the cache is fresh; the second, inside the lock, catches a load another
        /// thread finished while this one waited. C# locks are reentrant, so the nested lock inside
        /// ShouldRefreshCache does not deadlock.
        /// </summary>
        private void RefreshCache(string EmpresaId)
        {

            if (ShouldRefreshCache(EmpresaId))
            {
                lock (SyncCache)
                {
                    if (ShouldRefreshCache(EmpresaId))
                    {
                        // ToList copies the keys first, because removing from a Dictionary while
                        // enumerating its Keys throws.
                        foreach (var k in EspecialidadesWebfeel.Keys.Where(k => k.empresaID == EmpresaId).ToList())
                        {
                            EspecialidadesWebfeel.Remove(k);
                        }

                        var especialidadRelations = _webfeelRepository.EntityRelations.GetExternalIDs
                            (EmpresaId, [996], null, [997],
                            null, null, null, "ExternalID", "ExternalIDType").ToList();

                        // One repository call loads all related specialties; relations whose
                        // specialty is not found are skipped below.
                        var especialidades = _webfeelRepository.Especialidades.GetMany(especialidadRelations.Select(x => x.EntityRelatedID));

                        foreach (var relation in especialidadRelations)
                        {
                            var especialidad = especialidades.FirstOrDefault(y => y.EntityID == relation.EntityRelatedID);

                            if (especialidad != null)
                            {
                                var key = (empresaID: EmpresaId, externalID: relation.ExternalID);
                                // If two relations share an ExternalID, the later one overwrites
                                // the earlier.
                                EspecialidadesWebfeel[key] = especialidad;
                                
                            }
                        }

                        // Set only after a successful load; if anything above throws, the old
                        // timestamp stays and the next call retries.
                        LastUpdateByEmpresa[EmpresaId] = DateTime.Now;
                    }
                }
            }
            return;
        }

        public Especialidad GetEspecialidadByExternalID(string ExternalID, string EmpresaId)
        {
            RefreshCache(EmpresaId);
            var key = (empresaID: EmpresaId, externalID: ExternalID);
            // This lookup runs under the lock, so it cannot overlap a reload of another company's
            // entries.
            lock (SyncCache)
            {
                // Keys compare both strings exactly, so a different case or spacing in ExternalID
                // misses and null is returned.
                if (EspecialidadesWebfeel.TryGetValue(key, out var especialidad))
                {
                    return especialidad;
                }
            }

            return null;
        }




    }
}

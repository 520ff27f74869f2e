/*
 * Keeps reference data from the database in static AppCacheItem slots, each valid for five minutes
 * from its last assignment. Roles, Coberturas and Especialidades reload their whole set through
 * WebfeelRepository when stale, using double-checked locking: an unlocked check first, then a
 * re-check under that item's own lock, so waiting threads find the fresh data instead of querying
 * again. GetEmpresa instead fills its dictionary one entity per miss, entirely under a lock, and
 * drops every entry once the dictionary expires. ClearCache nulls only roles and coberturas, so
 * those two reload on their next read.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.ValdeRix
{
    public static class AppCache
    {
        #region Constructor and Variable declarations

        /// <summary>
        /// Each slot is created with no item and no CreationDate, so its CreationDate is the
        /// default DateTime and IsExpired is already true on first access, which forces the first
        /// load.
        /// </summary>
        static AppCache()
        {
            _roles = new AppCacheItem<Dictionary<int, Role>>(5);
            _coberturas = new AppCacheItem<Dictionary<int, Cobertura>>(5);
            _especialidades = new AppCacheItem<List<Especialidad>>(5);
            _empresas = new AppCacheItem<Dictionary<string, Empresa>>(5);
        }

        private static readonly AppCacheItem<Dictionary<int, Role>> _roles;
        private static readonly AppCacheItem<Dictionary<int, Cobertura>> _coberturas;
        /// <summary>
        /// One lock object per slot, so a slow reload of one set does not block readers of the
        /// others.
        /// </summary>
        private static readonly object _rolesSyncRoot = new object();
        private static readonly object _coberturasSyncRoot = new object();
        private static readonly AppCacheItem<List<Especialidad>> _especialidades;
        private static readonly AppCacheItem<Dictionary<string, Empresa>> _empresas;
        private static readonly object _especialidadesSyncRoot = new object();
        private static readonly object _empresasSyncRoot = new object();

        #endregion

        #region Debug

        /// <summary>
        /// No hacer nada
        /// </summary>
        /// <param name="text"></param>
        private static void outText(string text)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Roles cacheados
        /// </summary>
        /// <value>
        /// Roles.
        /// </value>
        public static Dictionary<int, Role> Roles
        {
            get
            {
                outText("Roles");
                // The null test is needed besides IsExpired because ClearCache sets Item to null
                // through the setter, which also restamps CreationDate; right after clearing, the
                // slot is null but not expired.
                if (_roles.IsExpired || _roles.Item == null)
                {
                    outText("Expired");
                    lock (_rolesSyncRoot)
                    {
                        outText("Lock");
                        // Re-checked under the lock because another thread may have reloaded the
                        // roles while this one waited; the reload restamps CreationDate, so this
                        // test then fails and no second query runs.
                        if (_roles.IsExpired || _roles.Item == null)
                        {
                            outText("Expired 2");
                            using (var dbContext = new DBContext())
                            {
                                var repo = new WebfeelRepository(dbContext);
                                // ToDictionary throws ArgumentException if two roles share a
                                // RoleID; the assignment then never happens and the slot keeps its
                                // previous value.
                                _roles.Item = repo.Roles.GetAll().ToDictionary(r => r.RoleID);
                                outText("Loaded");
                            }
                        }
                    }
                }
                outText("Return");
                // Returns the cached dictionary instance itself, so any change a caller makes to
                // it is seen by every other caller until the next reload.
                return _roles.Item;
            }
        }

        /// <summary>
        /// Coberturas cacheadas
        /// </summary>
        /// <value>
        /// Coberturas.
        /// </value>
        public static List<Cobertura> Coberturas
        {
            get
            {
                if (_coberturas.IsExpired || _coberturas.Item == null)
                {
                    lock (_coberturasSyncRoot)
                    {
                        if (_coberturas.IsExpired || _coberturas.Item == null)
                        {
                            using (var dbContext = new DBContext())
                            {
                                var repo = new WebfeelRepository(dbContext);
                                // Keyed by EntRoleID, so duplicate EntRoleID values make
                                // ToDictionary throw and leave the slot unchanged.
                                _coberturas.Item = repo.Coberturas.GetAllConPlanes("DENOMINACION", "PLAN").ToDictionary(c => c.EntRoleID);
                            }
                        }
                    }
                }

                // Builds a new list from the dictionary values on each call; callers can add or
                // remove items freely, but the Cobertura objects are shared with the cache.
                return _coberturas.Item.Values.ToList();
            }
        }

        /// <summary>
        /// Especialidades cacheadas
        /// </summary>
        /// <value>
        /// Especialidades.
        /// </value>
        public static List<Especialidad> Especialidades
        {
            get
            {
                // Only expiry is tested here: the first read still loads because of the default
                // CreationDate, and ClearCache never nulls this slot.
                if (_especialidades.IsExpired)
                {
                    lock (_especialidadesSyncRoot)
                    {
                        if (_especialidades.IsExpired)
                        {
                            using (var dbContext = new DBContext())
                            {
                                var repo = new WebfeelRepository(dbContext);
                                _especialidades.Item = repo.Especialidades.GetAll(null).ToList();
                            }
                        }
                    }
                }

                // Returns the shared cached list, not a copy.
                return _especialidades.Item;
            }
        }

        #endregion

        public static Empresa GetEmpresa(string entityID)
        {
            // The whole lookup, including the database query on a miss, runs under the lock, so
            // concurrent calls are served one at a time.
            lock (_empresasSyncRoot)
            {
                // On expiry the dictionary is replaced by an empty one; since the setter restamps
                // CreationDate, the five minutes count from this reset, not from when each entry
                // was added.
                if (_empresas.IsExpired || _empresas.Item == null)
                {
                    _empresas.Item = new Dictionary<string, Empresa>();
                }

                Empresa empresa;
                // Dictionary.TryGetValue throws ArgumentNullException when entityID is null.
                if (!_empresas.Item.TryGetValue(entityID, out empresa))
                {
                    using (var dbContext = new DBContext())
                    {
                        var repo = new WebfeelRepository(dbContext);
                        empresa = repo.Empresas.Get(entityID);
                    }
                    // A null result is not stored, so an unknown entityID queries the database on
                    // every call.
                    if (empresa != null)
                    {
                        _empresas.Item[entityID] = empresa;
                    }
                }
                return empresa;
            }
        }

        /// <summary>
        /// Takes no lock; setting Item to null restamps CreationDate, which is why the Roles and
        /// Coberturas getters also test for null.
        /// </summary>
        public static void ClearCache()
        {
            _roles.Item = null;
            _coberturas.Item = null;
        }
    }
}

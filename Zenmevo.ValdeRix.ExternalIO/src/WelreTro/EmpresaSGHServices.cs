/*
 * Works out which company identifiers a caller may reach by combining a per-user permission cache
 * with fixed rules on the caller's IP address. GetEmpresas merges the two lists. The user side
 * reads a static dictionary that UpdateCache rebuilds from the database under a lock when it is
 * missing or stale, so all instances share one copy. The IP side maps address prefixes to
 * hard-coded identifiers.
 */
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.Webfeel.Models.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.ValdeRix.Services;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class EmpresaSGHServices : EmpresaServices
    {
        public EmpresaSGHServices(DBContext webfeelDbContext) : base(webfeelDbContext)
        {
        }

        public override IEnumerable<string> GetEmpresas(string userID, string IPaddress, Role role)
        {
            var userEmps = GetEmpresasByUser(userID);
            var ipEmps = GetEmpresasByIP(IPaddress);

            if (userEmps == null) return userEmps;
            if (ipEmps == null) return ipEmps;

            // Union drops duplicates and keeps IP entries first, so IP ["A","B"] and user
            // ["B","C"] give ["A","B","C"]; ToList makes the result a concrete list.
            return ipEmps.Union(userEmps).ToList();
        }

        /// <summary>
        /// The userID is matched against the cache key, which is the user's Alias, not their
        /// EntityID.
        /// </summary>
        public override IEnumerable<string> GetEmpresasByUser(string userID)
        {
            // actualiza caches de empresas y usuarios_empresas
            UpdateCache();

            List<string> empresas = new List<string>();

            // según el userID, se obtienen las empresas a las que tiene permiso el usuario
            IEnumerable<EntityRelation> relsUsuario;
            // The lookup uses the dictionary's default comparer, so the Alias must match with
            // exact case.
            if (usuariosEmpresas.TryGetValue(userID, out relsUsuario))
            {
                // Each relation's EntityID is taken as a company identifier the user may access.
                empresas = relsUsuario.Select(r => r.EntityID).ToList();
            }

            // A user with no cache entry gets an empty list, not null.
            return empresas;
        }

        // relación entidad/empresa
        private static Dictionary<String, IEnumerable<EntityRelation>> usuariosEmpresas = null;
        // objeto auxiliar para lock
        private static readonly object syncRoot = new object();
        // última caché de las mismas
        private static DateTime actualizado = DateTime.MinValue;

        /// <summary>
        /// Reloads the shared user-to-company relations into usuariosEmpresas and stamps
        /// actualizado, using a check, then a lock, then a second check so only one thread reloads
        /// at a time.
        /// </summary>
        private static void UpdateCache()
        {
            // The check outside the lock fires when the cache is empty or older than one minute.
            if (usuariosEmpresas == null || actualizado.CompareTo(System.DateTime.Now.AddMinutes(-1)) < 0)
            {
                lock (syncRoot)
                {
                    // Inside the lock the cache is reloaded only when it is still empty or older
                    // than ten minutes, so a thread that waited behind a finished reload skips the
                    // work.
                    if (usuariosEmpresas == null || actualizado.CompareTo(System.DateTime.Now.AddMinutes(-10)) < 0)
                    {
                        using (DBContext dbContext = new DBContext())
                        {
                            var usuariosIO = new UsuarioIO(dbContext.Connection, dbContext.Transaction);
                            var enIO = new EntityRelationIO(dbContext.Connection, dbContext.Transaction);

                            // se obtienen los usuarios activos
                            var todosActivos = new HashSet<Usuario>(usuariosIO.Get(null));

                            // se obtienen todas las relaciones entidad entre personas y empresa vigentes
                            var ents = enIO.Get(EntityID : null,
                                                RolID: (int)Enums.Roles.Empresa,
                                                EntityRelatedID: null,
                                                RolRelatedID: (int)Enums.Roles.Usuario,
                                                RelationType: "Usuario_permiso_empresa",
                                                DateFrom: System.DateTime.Now, 
                                                DateTo : DateTime.Now);

                            // The new dictionary is filled completely before it is published, so
                            // readers never see a half-built cache.
                            var nuevos = new Dictionary<string, IEnumerable<EntityRelation>>();

                            // Users without an Alias are skipped because the Alias is the
                            // dictionary key.
                            foreach (var usr in todosActivos)
                            {
                                if (usr.Alias != null)
                                {
                                    // Relations are matched to a user when EntityRelatedID equals
                                    // that user's EntityID.
                                    var rels = ents.Where(r => r.EntityRelatedID == usr.EntityID);

                                    // Users with no current relations get no entry; two users
                                    // sharing an Alias make Add throw, leaving the old cache in
                                    // place.
                                    if (rels.Any())
                                        nuevos.Add(usr.Alias, rels.ToList());
                                }
                            }

                            // Swapping the reference publishes the new cache in one step.
                            usuariosEmpresas = nuevos;
                        }

                        // The timestamp is set only after a successful load, so a failed load is
                        // retried on the next call.
                        actualizado = System.DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Companies are granted by user and by IP only.
        /// </summary>
        public override IEnumerable<string> GetEmpresasByRole(Role role)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<string> GetEmpresasByIP(string IPaddress)
        {
            UpdateCache();

            // A null address fails both equality tests and then throws at the first StartsWith
            // call.
            List<string> emps = new List<string>();

            // localhost
            if (IPaddress == "127.0.0.1" || IPaddress=="::1" || IPaddress.StartsWith("172.16.5."))
            {
                // The loopback addresses and the 172.16.5. prefix get a single "*" entry.
                emps.Add("*");
            }
            else if (IPaddress.StartsWith("203.0.113.3"))
            {
                emps.Add("1E2082FA-8EB5-4984-9EB1-6FA318F59667");
            }
            else if (IPaddress.StartsWith("203.0.113.100") ||
                     IPaddress.StartsWith("203.0.113.101") ||
                     IPaddress.StartsWith("203.0.113.102") ||
                     IPaddress.StartsWith("203.0.113.103"))
            {
                emps.Add("D47280E2-4C1F-463E-ADC9-87F350910BBF");
            }
            // Hospital General
            else if (IPaddress.StartsWith("203.0.113.68") ||
                     IPaddress.StartsWith("203.0.113.69") ||
                     IPaddress.StartsWith("203.0.113.70") ||
                     IPaddress.StartsWith("203.0.113.71") ||
                     IPaddress.StartsWith("203.0.113.80"))
            {
                emps.Add("57879DFE-591D-4D52-8E9C-7D82202FB8FF");
            }
            // VPN
            else if (IPaddress.StartsWith("172.16.75") ||
                     IPaddress.StartsWith("172.16.56"))
            {
                // These two VPN prefixes get the same three identifiers that each have their own
                // prefix branch above.
                emps.Add("1E2082FA-8EB5-4984-9EB1-6FA318F59667");
                emps.Add("D47280E2-4C1F-463E-ADC9-87F350910BBF");
                emps.Add("57879DFE-591D-4D52-8E9C-7D82202FB8FF");
            }
            // Desde fuera puede engancharse (mediante SF) a las tres grandes
            else
            {
                // Any address not matched above gets those three identifiers plus two more.
                emps.Add("1E2082FA-8EB5-4984-9EB1-6FA318F59667");
                emps.Add("D47280E2-4C1F-463E-ADC9-87F350910BBF");
                emps.Add("57879DFE-591D-4D52-8E9C-7D82202FB8FF");

                emps.Add("F83A0178-D458-4354-814D-8DEA9835B9B6");
                emps.Add("30F9B6B7-D843-4AEC-8BCA-8C055F29F231");
            }
            // Exactly one branch runs, so the list holds one, three or five entries.
            return emps;
        }
    }
}

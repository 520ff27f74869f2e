/*
 * Wraps an AgendableIO data layer for the Agendable role: it reads, searches, inserts and updates
 * agendables, and passes raw results through AppConfig.Mappers.Agendable before returning them.
 * Insert and UpdateAsync share the same field rules before they generate ConsolidatedXml and
 * write. UpdateAsync also asks AgendasRepository for agendas that fall outside a new date range.
 * Both helper objects are built on the DBContext's connection and transaction, so they share its
 * unit of work. Two static dictionaries keyed by CUIT are shared by every instance and guarded by
 * locks.
 */
using Zenmevo.ValdeRix.Util;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Repositories
{

    public class AgendablesRepository : Services.ServiceWithDbContext
    {

        /// <summary>
        /// Lock object for the static CUIT dictionary below; it is static so every repository
        /// instance rebuilds the shared dictionary under the same lock.
        /// </summary>
        static readonly object SyncCache = new object();
        static DateTime LastUpdate = DateTime.MinValue;
        /// <summary>
        /// Shared across instances and keyed by CUIT, holding the first agendable returned by
        /// GetAll for each CUIT.
        /// </summary>
        static Dictionary<string, Agendable> AgendablesCuitCache = null;
        private readonly Zenmevo.Webfeel.IO.AgendableIO agendableIO;
        private readonly Repositories.AgendasRepository agendasRepository;

        /// <summary>
        /// Rebuilds the CUIT dictionary from GetAll with its default arguments, which are no
        /// company filter and consolidated XML loaded. Agendables with a blank CUIT are skipped,
        /// and when two share a CUIT only the first is kept, because Dictionary.Add would throw on
        /// a duplicate key.
        /// </summary>
        private void UpdateCache()
        {
            if (AgendablesCuitCache == null || LastUpdate.CompareTo(DateTime.Now.AddDays(28)) > 0)
            {
                lock (SyncCache)
                {
                    var all = GetAll();
                    AgendablesCuitCache = new Dictionary<string, Models.Agendable>();
                    foreach (var agendable in all.Where(x => !String.IsNullOrWhiteSpace(x.CUIT)))
                        if (!AgendablesCuitCache.ContainsKey(agendable.CUIT))
                            AgendablesCuitCache.Add(agendable.CUIT, agendable);
                    // Timestamp of the last rebuild, which the condition at the top of this method
                    // reads.
                    LastUpdate = DateTime.Now;
                }
            }
        }

        public AgendablesRepository(Services.DBContext dBContext) : base(dBContext)
        {
            // Passing the context's connection and transaction lets these reads and writes join
            // any transaction the caller opened on the DBContext.
            agendableIO = new AgendableIO(_dbContext.Connection, _dbContext.Transaction);
            // Built on the same DBContext, so the out-of-range query in UpdateAsync runs in the
            // same transaction as the update.
            agendasRepository = new Repositories.AgendasRepository(_dbContext);
        }

        /// <summary>
        /// Looks up by numeric role id; withStampData goes on to the mapper, which decides whether
        /// stamp fields are included.
        /// </summary>
        public Models.Agendable Get(int entRoleID, bool withStampData = false)
        {
            var x = agendableIO.Get(entRoleID);
            return AppConfig.Mappers.Agendable(x, withStampData);
        }
        /// <summary>
        /// Overload by entity id string; the role defaults to Agendable, but the caller can pass
        /// another.
        /// </summary>
        public Models.Agendable Get(string entityID, Roles rol = Roles.Agendable, bool withStampData = false)
        {
            var x = agendableIO.Get(entityID, rol);
            return AppConfig.Mappers.Agendable(x, withStampData);
        }

        /// <summary>
        /// conConsolidatedXML is passed to the IO layer to control whether the consolidated XML is
        /// loaded.
        /// </summary>
        public IEnumerable<Models.Agendable> GetMany(IEnumerable<int> entRoleIDs, bool conConsolidatedXML = false)
        {
            var person = agendableIO.GetMany(entRoleIDs, conConsolidatedXML);
            return AppConfig.Mappers.Agendable(person);
        }
        public IEnumerable<Models.Agendable> GetMany(IEnumerable<string> entityIDs, bool conConsolidatedXML = false)
        {
            var person = agendableIO.GetMany(entityIDs, conConsolidatedXML);
            return AppConfig.Mappers.Agendable(person);
        }

        /// <summary>
        /// Unlike GetMany, this loads the consolidated XML by default; a null empresas is passed
        /// through as the company filter, and the IO result is materialized with ToList before
        /// mapping.
        /// </summary>
        public IEnumerable<Models.Agendable> GetAll(IEnumerable<string> empresas = null, bool conConsolidatedXML = true, bool useCollate = false)
        {
            var person = agendableIO.GetAll(Roles.Agendable, Empresas: empresas, conConsolidatedXML: conConsolidatedXML, useCollate: useCollate).ToList();
            return AppConfig.Mappers.Agendable(person);
        }

        /// <summary>
        /// Validates the agendable, checks its date range against existing agendas, rebuilds
        /// ConsolidatedXml from the current fields and writes it through AgendableIO. Any broken
        /// rule throws BusinessException before anything is written.
        /// </summary>
        public async Task UpdateAsync(Agendable agendable)
        {
            if (agendable == null)
                throw new ArgumentNullException(nameof(agendable));

            // Validar campos obligatorios (mínimo uno)
            if (String.IsNullOrWhiteSpace(agendable.Celular) &&
                String.IsNullOrWhiteSpace(agendable.Email) &&
                String.IsNullOrWhiteSpace(agendable.CUIT) &&
                String.IsNullOrWhiteSpace(agendable.MatriculaNro) &&
                String.IsNullOrWhiteSpace(agendable.StampTitle) &&
                String.IsNullOrWhiteSpace(agendable.StampSignature))
            {
                throw new BusinessException("Para el rol Agendable debe completar al menos uno de estos campos: teléfono, email, matrícula, CUIT, firma o título.");
            }

            // Validar formato de campos si están presentes
            if (!String.IsNullOrWhiteSpace(agendable.Celular))
            {
                // Only digits are counted, so separators are ignored: "(011) 4555-1234" has 10
                // digits and passes, while "4555-1234" has 8 and fails.
                var digitsOnly = new string(agendable.Celular.Where(char.IsDigit).ToArray());
                if (digitsOnly.Length < 10)
                    throw new BusinessException("El teléfono debe tener al menos 10 dígitos.");
            }

            if (!String.IsNullOrWhiteSpace(agendable.Email))
            {
                try
                {
                    // The MailAddress constructor serves only as a parser; any exception it throws
                    // becomes a BusinessException.
                    var emailAddress = new System.Net.Mail.MailAddress(agendable.Email);
                }
                catch
                {
                    throw new BusinessException("Formato de email inválido.");
                }
            }

            if (!String.IsNullOrWhiteSpace(agendable.CUIT))
            {
                // Digits only again, so "20-12345678-9" counts 11 and passes; only the length is
                // checked here.
                var digitsOnly = new string(agendable.CUIT.Where(char.IsDigit).ToArray());
                if (digitsOnly.Length != 11)
                    throw new BusinessException("El CUIT debe tener exactamente 11 dígitos.");
            }
            // The range check runs only when at least one bound is set; with both null, no agenda
            // query is made.
            if (agendable.DateFrom.HasValue || agendable.DateTo.HasValue)
            {
                var agendasOutOfRange = agendasRepository.GetAgendasOutOfRange(agendable.EntRoleID, agendable.DateFrom, agendable.DateTo);
                // Date rules are checked after the query but before its result is used, so an
                // invalid range throws its own error first.
                Date.ValidateAgendableDates(agendable);
                // Any agenda returned for this EntRoleID outside the new DateFrom/DateTo blocks
                // the update.
                if (agendasOutOfRange.Any())
                {
                    throw new BusinessException(Textos.AgendableConAgendaAbierta);
                }
            }

            // On update the XML is always rebuilt, overwriting any value the caller set, so it
            // matches the validated fields.
            agendable.ConsolidatedXml = AppConfig.Mappers.AgendableGenerateXML(agendable);
            await agendableIO.Update(agendable).ConfigureAwait(false);
        }

        public IEnumerable<Models.Agendable> Search(string desc)
        {
            var person = agendableIO.Search(Roles.Agendable, desc).ToList();
            return AppConfig.Mappers.Agendable(person);
        }

        /// <summary>
        /// Paged search: the IO layer returns a PagedList of raw rows, and its Items are replaced
        /// by agendables mapped with stamp data, keeping the paging values from the IO layer.
        /// </summary>
        public Models.General.PagedList<Models.Agendable> SearchByNombreApellido(string nombre, string apellido, int limit, int start, bool searchProfesional = false, DateTime? DateTo = null, IEnumerable<string> empresas = null)
        {
            var agendables = agendableIO.Search(nombre, apellido, limit, start, searchProfesional, DateTo, empresas);
            List<Models.Agendable> result= new List<Agendable>();
            foreach (var item in agendables.Items)
            {
                result.Add(AppConfig.Mappers.Agendable(item, true));
            }
            agendables.Items = result.ToList();
            return agendables;
        }

        public IEnumerable<Models.Agendable> SearchByExternalID(string ExternalID, string EmpresaID, string ApellidoNombre = null, bool withStampData = false)
        {
            var person = agendableIO.SearchByExternalID(ExternalID: ExternalID, EmpresaID: EmpresaID, ApellidoNombre: ApellidoNombre).ToList();
            return AppConfig.Mappers.Agendable(person, withStampData);
        }

        /// <summary>
        /// Like SearchByExternalID, but goes through the legacy IO query, limited to the Agendable
        /// role and optionally filtered by related role ids.
        /// </summary>
        public IEnumerable<Models.Agendable> SearchByExternalIDLegacy(string ExternalID, string EmpresaID, string ApellidoNombre = null, bool withStampData = false, IEnumerable<int> RolRelatedIDs =null)
        {
            var person = agendableIO.SearchByExternalIDLegacy(RoleIDs: new List<Roles> { Roles.Agendable }, ExternalID: ExternalID, EmpresaID: EmpresaID, ApellidoNombre: ApellidoNombre, RolRelatedIDs: RolRelatedIDs).ToList();
            return AppConfig.Mappers.Agendable(person, withStampData);
        }
        /// <summary>
        /// Returns the external id string from the IO layer without mapping; a null relationType is
        /// passed through.
        /// </summary>
        public string GetExternalID(int agendableId, string EmpresaID, string relationType = null)
        {
            return agendableIO.GetExternalID(Roles.Agendable, agendableId, EmpresaID, relationType);
        }

        /// <summary>
        /// Runs the same field rules as UpdateAsync, then validates dates unconditionally, but
        /// makes no agenda range query.
        /// </summary>
        public void Insert(Agendable agendable) {
            if (agendable == null)
                throw new ArgumentNullException(nameof(agendable));

            // Validar campos obligatorios (mínimo uno)
            if (String.IsNullOrWhiteSpace(agendable.Celular) &&
                String.IsNullOrWhiteSpace(agendable.Email) &&
                String.IsNullOrWhiteSpace(agendable.CUIT) &&
                String.IsNullOrWhiteSpace(agendable.MatriculaNro) &&
                String.IsNullOrWhiteSpace(agendable.StampTitle) &&
                String.IsNullOrWhiteSpace(agendable.StampSignature))
            {
                throw new BusinessException("Para el rol Agendable debe completar al menos uno de estos campos: teléfono, email, matrícula, CUIT, firma o título.");
            }

            // Validar formato de campos si están presentes
            if (!String.IsNullOrWhiteSpace(agendable.Celular))
            {
                var digitsOnly = new string(agendable.Celular.Where(char.IsDigit).ToArray());
                if (digitsOnly.Length < 10)
                    throw new BusinessException("El teléfono debe tener al menos 10 dígitos.");
            }

            if (!String.IsNullOrWhiteSpace(agendable.Email))
            {
                try
                {
                    var emailAddress = new System.Net.Mail.MailAddress(agendable.Email);
                }
                catch
                {
                    throw new BusinessException("Formato de email inválido.");
                }
            }

            if (!String.IsNullOrWhiteSpace(agendable.CUIT))
            {
                var digitsOnly = new string(agendable.CUIT.Where(char.IsDigit).ToArray());
                if (digitsOnly.Length != 11)
                    throw new BusinessException("El CUIT debe tener exactamente 11 dígitos.");
            }
            Date.ValidateAgendableDates(agendable);

            // Unlike UpdateAsync, a ConsolidatedXml already set by the caller is kept; it is
            // generated only when null.
            agendable.ConsolidatedXml = agendable.ConsolidatedXml??AppConfig.Mappers.AgendableGenerateXML(agendable);
            agendableIO.InsertRole(agendable);
        }

        private static object _cacheLock = new object();
        /// <summary>
        /// Per-CUIT cache of mapped search results, each with its expiry time, shared by all
        /// instances and guarded by _cacheLock.
        /// </summary>
        private static Dictionary<string, (Agendable Result, DateTime ExpireTime)> mappedAgendableCache =
            new Dictionary<string, (Agendable, DateTime)>();
        /// <summary>
        /// Returns a mapped agendable for the CUIT, served from the static cache while it has not
        /// expired. The cache key is the CUIT alone, so apellido, nombre, sexo, DOB,
        /// searchProfesional and DateTo reach the query only on a miss.
        /// </summary>
        public Agendable SearchByCUIT(string CUIT, string apellido = null, string nombre = null, string sexo = null, string DOB = null, bool searchProfesional = false, DateTime? DateTo=null, bool forceUpdate=false)
        {           
            (Agendable Result, DateTime ExpireTime) cacheResult = (null, DateTime.MinValue);
            var cached = false;
            // forceUpdate skips the lookup, so a fresh query runs and its result overwrites the
            // cached entry.
            if (!forceUpdate)
            {
                lock (_cacheLock)
                {
                    cached = mappedAgendableCache.TryGetValue(CUIT, out cacheResult);
                }
            }
            if (cached)
            {
                // An entry stored at 10:00 one day is served until 10:00 the next day; after that
                // it is removed and queried again.
                if (DateTime.Now <= cacheResult.ExpireTime)
                    return cacheResult.Result;
                lock (_cacheLock)
                {
                    mappedAgendableCache.Remove(CUIT);
                }
            }
            var x = (Models.Agendable)agendableIO.SearchByCUIT(CUIT, apellido, nombre, sexo, DOB, searchProfesional, DateTo);
            x = AppConfig.Mappers.Agendable(x);
            lock (_cacheLock)
            {
                // The indexer assigns instead of calling Add, so if another caller stored the same
                // CUIT in the meantime, this does not throw; whatever the mapper returned is
                // cached for one day.
                mappedAgendableCache[CUIT] = (x, DateTime.Now.AddDays(1));
            }
            return x;
        }
    }
}

/*
 * Reads and writes GenericKey records, each tied to a target given by a type and an ID string,
 * through GenericKeyIO. Every method creates a new IO from the context's current connection and
 * transaction and stores it in the shared field, so the field reflects only the most recent call.
 * The batch Insert and Update open their own transaction on the context, process each item in it
 * and commit; on the first failure they roll back and rethrow. Batch Delete instead sends all IDs
 * in one IO call without opening a transaction.
 */
using Zenmevo.ValdeRix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.GenericKey;
using Zenmevo.Webfeel.Models.Entities;
using System.Globalization;

namespace Zenmevo.ValdeRix.Repositories
{
    public class GenericKeysRepository : ServiceWithDbContext
    {
        private GenericKeyIO genericKeyIO;

        public GenericKeysRepository(DBContext dBContext) : base(dBContext)
        {

        }

        public IEnumerable<GenericKey> Search(string key, string value)
        {
            // Both key and value are required. The exception's parameter name is the Textos
            // message, not the argument name.
            if (key is null || value is null)
            {
                throw new ArgumentNullException(Textos.SeDebeEspecificarCriterioBusqueda);
            }

            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            return genericKeyIO.Search(key, value);

        }

        public IEnumerable<GenericKey> GetByTarget(GenericKeyTargetType targetType, string targetId)
        {
            // default(GenericKeyTargetType) counts as missing, so the enum's zero value can never
            // be queried here.
            if (targetType == default(GenericKeyTargetType) || targetId is null)
            {
                throw new ArgumentNullException(Textos.SeDebeEspecificarCriterioBusqueda);
            }

            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            return genericKeyIO.GetByTarget(targetType, targetId);
        }

        public IEnumerable<GenericKey> GetByEntityRole(EntityRole entityRole)
        {
            if (entityRole is null)
            {
                throw new ArgumentNullException(Textos.SeDebeEspecificarCriterioBusqueda);
            }

            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            // Entity roles are keyed by EntRoleID formatted with the invariant culture, so the
            // target string does not depend on the current culture.
            return genericKeyIO.GetByTarget(GenericKeyTargetType.EntityRole, entityRole.EntRoleID.ToString(CultureInfo.InvariantCulture));
        }

        public IEnumerable<GenericKey> GetByEntityRoles(IEnumerable<EntityRole> entityRoles)
        {
            if (entityRoles is null)
            {
                throw new ArgumentNullException(Textos.SeDebeEspecificarCriterioBusqueda);
            }

            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            // Uses the same key format as GetByEntityRole, but for many roles in one IO call.
            // Select is lazy, so a null element in entityRoles throws when the IO enumerates the
            // IDs.
            return genericKeyIO.GetByTargets(GenericKeyTargetType.EntityRole, entityRoles.Select(e => e.EntRoleID.ToString(CultureInfo.InvariantCulture)));
        }

        public void Insert(GenericKey genericKey)
        {
            if (genericKey is null) throw new ArgumentNullException(nameof(genericKey));
            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            genericKeyIO.Insert(genericKey);

        }

        public IEnumerable<GenericKey> Insert(IEnumerable<GenericKey> genericKeys)
        {
            if (genericKeys is null) throw new ArgumentNullException(nameof(genericKeys));
            // An empty sequence skips the transaction entirely and is returned as is.
            if (genericKeys.Any())
            {
                // Materializing first means a lazy source is enumerated once for the inserts, and
                // the returned list holds the same objects that were inserted.
                genericKeys = genericKeys.ToList();
                // The IO is created after BeginTransaction so that it is given the transaction
                // just begun.
                _dbContext.BeginTransaction();
                genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
                // If an insert throws, the commit is skipped and the transaction is rolled back.
                try
                {
                    foreach (var genericKey in genericKeys) genericKeyIO.Insert(genericKey);
                }
                catch
                {
                    _dbContext.RollbackTransaction();
                    throw;
                }
                _dbContext.CommitTransaction();
            }
            return genericKeys;
        }
        public void Update(GenericKey genericKey)
        {
            if (genericKey is null) throw new ArgumentNullException(nameof(genericKey));
            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            genericKeyIO.Update(genericKey);

        }

        public void Update(IEnumerable<GenericKey> genericKeys)
        {
            if (genericKeys is null) throw new ArgumentNullException(nameof(genericKeys));
            // Unlike batch Insert, the sequence is not materialized, so Any and the foreach each
            // enumerate genericKeys.
            if (genericKeys.Any())
            {
                // Follows the same order as batch Insert: begin, build the IO on the new
                // transaction, update each item, then commit. Any failure rolls back and rethrows.
                _dbContext.BeginTransaction();
                genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
                try
                {
                    foreach (var genericKey in genericKeys) genericKeyIO.Update(genericKey);
                }
                catch
                {
                    _dbContext.RollbackTransaction();
                    throw;
                }
                _dbContext.CommitTransaction();
            }

        }

        public void Delete(int genericKeyId)
        {
            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            // A single-ID delete goes through the list-based IO delete, wrapped in a one-item
            // list.
            genericKeyIO.Delete(new List<int>() { genericKeyId });
        }

        public void Delete(GenericKey genericKey)
        {
            if (genericKey is null) throw new ArgumentNullException(nameof(genericKey));
            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            genericKeyIO.Delete(genericKey);
        }

        public void Delete(IEnumerable<GenericKey> genericKeys)
        {
            if (genericKeys is null) throw new ArgumentNullException(nameof(genericKeys));
            if (genericKeys.Any())
            {
                genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
                // All IDs are sent in a single IO call. Unlike batch Insert and Update, no
                // transaction is opened here.
                genericKeyIO.Delete(genericKeys.Select(g => g.GenericKeyId));
            }
        }

        public void DeleteByTarget(GenericKeyTargetType targetType, string targetId)
        {
            genericKeyIO = new GenericKeyIO(_dbContext.Connection, _dbContext.Transaction);
            // There is no argument check here, so a default target type or a null targetId reaches
            // the IO, unlike in GetByTarget.
            genericKeyIO.DeleteByTarget(targetType, targetId);
        }
    }
}

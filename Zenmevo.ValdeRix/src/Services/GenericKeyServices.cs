using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.GenericKey;

namespace Zenmevo.ValdeRix.Services
{
    /// <summary>
    /// Keeps the lookup keys (Generic_Keys) of roles and relations in step with their
    /// identifiers. A key is named "prefix.type", e.g. "Documento.DNI", and holds the identifier's
    /// value; role keys target the EntRoleID, relation keys the IdRelation.
    /// </summary>
    public class GenericKeyServices : ServiceWithDbContext
    {
        private readonly GenericKeysRepository genericKeysRepository;

        public GenericKeyServices(DBContext dBContext) : base(dBContext)
        {
            genericKeysRepository = new GenericKeysRepository(dBContext);
        }

        public void CreateEntityRoleKeys(EntityRole entityRole, IEnumerable<GenericIdentifier> identifiers, KeyPrefix prefix, DateTime? dateFrom = null, DateTime? dateTo = null)
        {
            genericKeysRepository.Insert(identifiers.Select(i => NewKey(GenericKeyTargetType.EntityRole, RoleTarget(entityRole), i, prefix, dateFrom, dateTo)));
        }

        /// <summary>
        /// Adds the keys of new identifier types, updates those whose value changed and deletes
        /// those of types the role no longer has; keys of other prefixes are left alone.
        /// genericKeys are the role's current keys when the caller already holds them; otherwise
        /// they are read.
        /// </summary>
        public void UpdateEntityRoleKeys(EntityRole entityRole, IEnumerable<GenericIdentifier> identifiers, KeyPrefix prefix, DateTime? dateFrom = null, DateTime? dateTo = null, IEnumerable<GenericKey> genericKeys = null)
        {
            var existentes = (genericKeys ?? genericKeysRepository.GetByEntityRole(entityRole))
                .Where(k => k.Key != null && k.Key.StartsWith(prefix + ".", StringComparison.Ordinal))
                .ToList();
            var nuevas = identifiers.Select(i => NewKey(GenericKeyTargetType.EntityRole, RoleTarget(entityRole), i, prefix, dateFrom, dateTo)).ToList();

            var altas = nuevas.Where(n => !existentes.Any(e => e.Key == n.Key)).ToList();
            var bajas = existentes.Where(e => !nuevas.Any(n => n.Key == e.Key)).ToList();
            var modificaciones = new List<GenericKey>();
            foreach (var existente in existentes)
            {
                var nueva = nuevas.FirstOrDefault(n => n.Key == existente.Key);
                if (nueva != null && nueva.Value != existente.Value)
                {
                    existente.Value = nueva.Value;
                    existente.DateFrom = dateFrom;
                    existente.DateTo = dateTo;
                    modificaciones.Add(existente);
                }
            }

            genericKeysRepository.Insert(altas);
            genericKeysRepository.Update(modificaciones);
            genericKeysRepository.Delete(bajas);
        }

        public void CreateEntityRelationKey(EntityRelation entityRelation, GenericIdentifier identifier, KeyPrefix prefix, DateTime? dateFrom = null, DateTime? dateTo = null)
        {
            genericKeysRepository.Insert(NewKey(GenericKeyTargetType.EntityRelation, RelationTarget(entityRelation), identifier, prefix, dateFrom, dateTo));
        }

        /// <summary>
        /// Updates the relation's key of this prefix and type, or creates it when it has none.
        /// </summary>
        public void UpdateEntityRelationKey(EntityRelation entityRelation, GenericIdentifier identifier, KeyPrefix prefix, DateTime? dateFrom = null, DateTime? dateTo = null)
        {
            var nueva = NewKey(GenericKeyTargetType.EntityRelation, RelationTarget(entityRelation), identifier, prefix, dateFrom, dateTo);
            var existente = genericKeysRepository.GetByTarget(GenericKeyTargetType.EntityRelation, nueva.TargetId)
                .FirstOrDefault(k => k.Key == nueva.Key);

            if (existente == null)
            {
                genericKeysRepository.Insert(nueva);
            }
            else if (existente.Value != nueva.Value)
            {
                existente.Value = nueva.Value;
                existente.DateFrom = dateFrom;
                existente.DateTo = dateTo;
                genericKeysRepository.Update(existente);
            }
        }

        public void DeleteEntityRelationKeys(EntityRelation entityRelation)
        {
            genericKeysRepository.DeleteByTarget(GenericKeyTargetType.EntityRelation, RelationTarget(entityRelation));
        }

        private static GenericKey NewKey(GenericKeyTargetType targetType, string targetId, GenericIdentifier identifier, KeyPrefix prefix, DateTime? dateFrom, DateTime? dateTo)
        {
            return new GenericKey
            {
                Key = prefix + "." + identifier.Type,
                Value = identifier.Value,
                TargetType = targetType,
                TargetId = targetId,
                DateFrom = dateFrom,
                DateTo = dateTo
            };
        }

        private static string RoleTarget(EntityRole entityRole)
        {
            return entityRole.EntRoleID.ToString(CultureInfo.InvariantCulture);
        }

        private static string RelationTarget(EntityRelation entityRelation)
        {
            return entityRelation.IdRelation.ToString(CultureInfo.InvariantCulture);
        }
    }
}

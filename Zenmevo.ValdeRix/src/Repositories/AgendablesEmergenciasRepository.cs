/*
 * Reads, searches, inserts and updates emergency agendables by handing database work to
 * AgendableEmergenciasIO. Each raw result goes through the matching AppConfig.Mappers conversion
 * before it is returned. Role-filtered queries pass Roles.AgendableEmergencias themselves, while
 * Get by entity ID lets the caller pick another role. Before storing an entity, each write either
 * fills or regenerates its consolidated XML from the entity's fields. An update that carries a
 * date bound is first checked against the agendas repository, and that check must stay ahead of
 * the write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.ValdeRix.Services;
using System.Threading.Tasks;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    public class AgendablesEmergenciasRepository : ServiceWithDbContext
    {
        private AgendableEmergenciasIO agendableEmergenciasIO => new AgendableEmergenciasIO(_dbContext.Connection, _dbContext.Transaction);
        private AgendasRepository agendasRepository => new AgendasRepository(_dbContext);

        /// <summary>
        /// The IO and the agenda repository are built on each use from this context's current
        /// connection and transaction, so the agenda check and the update run in the same transaction.
        /// </summary>
        public AgendablesEmergenciasRepository(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// withStampData only affects the mapping step; the IO read is the same either way.
        /// </summary>
        public AgendableEmergencias Get(int entRoleID, bool withStampData = false)
        {
            AgendableEmergencias agendable = agendableEmergenciasIO.Get(entRoleID);
            return AppConfig.Mappers.AgendableEmergencias(agendable, withStampData);
        }

        public AgendableEmergencias Get(string entityID, Roles rol = Roles.AgendableEmergencias, bool withStampData = false)
        {
            AgendableEmergencias agendable = agendableEmergenciasIO.Get(entityID, rol);
            return AppConfig.Mappers.AgendableEmergencias(agendable, withStampData);
        }

        public IEnumerable<AgendableEmergencias> GetMany(IEnumerable<int> entRoleIDs, bool conConsolidatedXML = false)
        {
            var agendables = agendableEmergenciasIO.GetMany(entRoleIDs, conConsolidatedXML);
            return AppConfig.Mappers.AgendableEmergencias(agendables);
        }
        /// <summary>
        /// ToList materialises the IO result before mapping, so the mapper receives a complete
        /// list. useCollate only matters to the IO call.
        /// </summary>
        public IEnumerable<AgendableEmergencias> GetAll(IEnumerable<string> empresas = null, bool conConsolidatedXML = true, bool useCollate = false)
        {
            var agendables = agendableEmergenciasIO.GetAll(Roles.AgendableEmergencias, empresas, conConsolidatedXML, useCollate).ToList();
            return AppConfig.Mappers.AgendableEmergencias(agendables);
        }

        public async Task UpdateAsync(AgendableEmergencias agendable)
        {
            if (agendable == null) { throw new ArgumentNullException(nameof(agendable)); }
            // The check runs when at least one bound is set. For example, DateFrom set with DateTo
            // null still triggers it, and the null upper bound is passed on as is.
            if (agendable.DateFrom.HasValue || agendable.DateTo.HasValue)
            {
                // If any agenda for this EntRoleID is returned as outside the new range, the
                // update stops with a BusinessException before the XML or the row is touched.
                if (agendasRepository.GetAgendasOutOfRange(agendable.EntRoleID, agendable.DateFrom, agendable.DateTo).Any())
                {
                    throw new BusinessException(Textos.AgendableConAgendaAbierta);
                }
            }
            // Here the XML is rebuilt every time, replacing whatever ConsolidatedXml the caller
            // sent, whereas Insert keeps a non-null value.
            agendable.ConsolidatedXml = AppConfig.Mappers.AgendableEmergenciasGenerateXML(agendable);
            await agendableEmergenciasIO.Update(agendable).ConfigureAwait(false);
        }

        public IEnumerable<AgendableEmergencias> Search(string desc)
        {
            var agendables = agendableEmergenciasIO.Search(Roles.AgendableEmergencias, desc).ToList();
            return AppConfig.Mappers.AgendableEmergencias(agendables);
        }

        public IEnumerable<AgendableEmergencias> SearchByNombreApellido(string nombreApellido)
        {
            var agendables = agendableEmergenciasIO.Search(nombreApellido).ToList();
            return AppConfig.Mappers.AgendableEmergencias(agendables);
        }

        public IEnumerable<AgendableEmergencias> SearchByExternalID(string ExternalID, string EmpresaID, string ApellidoNombre = null, bool withStampData = false)
        {
            var agendables = agendableEmergenciasIO.SearchByExternalID(Roles.AgendableEmergencias,ExternalID, EmpresaID, ApellidoNombre).ToList();
            return AppConfig.Mappers.AgendableEmergencias(agendables, withStampData);
        }

        /// <summary>
        /// When relationType is omitted, null is what reaches the IO.
        /// </summary>
        public string GetExternalID(int agendableId, string EmpresaID, string relationType = null)
        {
            return agendableEmergenciasIO.GetExternalID(Roles.AgendableEmergencias, agendableId, EmpresaID, relationType);
        }

        public void Insert(AgendableEmergencias agendable)
        {
            if (agendable == null) { throw new ArgumentNullException(nameof(agendable)); }
            // An existing ConsolidatedXml is kept, and only a null one is generated from the
            // fields.
            agendable.ConsolidatedXml = agendable.ConsolidatedXml ?? AppConfig.Mappers.AgendableEmergenciasGenerateXML(agendable);
            agendableEmergenciasIO.InsertRole(agendable);
        }
        /// <summary>
        /// Unlike the other searches, this returns a single mapped entity rather than a list.
        /// </summary>
        public AgendableEmergencias SearchByCUIT(string CUIT)
        {
            var agendable = agendableEmergenciasIO.SearchByCUIT(CUIT);
            return AppConfig.Mappers.AgendableEmergencias(agendable);
        }
    }
}

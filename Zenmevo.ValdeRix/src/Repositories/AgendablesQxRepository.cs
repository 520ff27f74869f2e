/*
 * Reads, searches, inserts and updates AgendableQx records through AgendableQxIO, mapping each
 * result with AppConfig.Mappers before returning it. The flow mirrors the emergency repository but
 * adds Date.ValidateAgendableQxDates. Insert runs that validation for every entity, while
 * UpdateAsync runs it only when a date bound is present. In both cases it runs before anything is
 * written to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Util;
using System.Threading.Tasks;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    public class AgendablesQxRepository : ServiceWithDbContext
    {
        private AgendableQxIO agendableQxIO => new AgendableQxIO(_dbContext.Connection, _dbContext.Transaction);
        private AgendasRepository agendasRepository => new AgendasRepository(_dbContext);

        public AgendablesQxRepository(DBContext dBContext) : base(dBContext)
        {
        }

        public AgendableQx Get(int entRoleID, bool withStampData = false)
        {
            AgendableQx agendable = agendableQxIO.Get(entRoleID);
            return AppConfig.Mappers.AgendableQx(agendable, withStampData);
        }

        public AgendableQx Get(string entityID, Roles rol = Roles.AgendableQx, bool withStampData = false)
        {
            AgendableQx agendable = agendableQxIO.Get(entityID, rol);
            return AppConfig.Mappers.AgendableQx(agendable, withStampData);
        }

        public IEnumerable<AgendableQx> GetMany(IEnumerable<int> entRoleIDs, bool conConsolidatedXML = false)
        {
            var agendables = agendableQxIO.GetMany(entRoleIDs, conConsolidatedXML);
            return AppConfig.Mappers.AgendableQx(agendables);
        }
        public IEnumerable<AgendableQx> GetAll(IEnumerable<string> empresas = null, bool conConsolidatedXML = true)
        {
            // There is no collation option here. When empresas is omitted, null is passed to the
            // IO.
            var agendables = agendableQxIO.GetAll(Roles.AgendableQx, empresas, conConsolidatedXML).ToList();
            return AppConfig.Mappers.AgendableQx(agendables);
        }

        public async Task UpdateAsync(AgendableQx agendable)
        {
            if (agendable == null) { throw new ArgumentNullException(nameof(agendable)); }
            // When both DateFrom and DateTo are null, neither the date validation nor the
            // open-agenda check runs, and the update goes straight to XML generation.
            if (agendable.DateFrom.HasValue || agendable.DateTo.HasValue)
            {
                // If this throws, the agenda lookup and the update never run.
                Date.ValidateAgendableQxDates(agendable);
                // Any agenda for this EntRoleID that falls outside the new range blocks the change
                // with a BusinessException.
                if (agendasRepository.GetAgendasOutOfRange(agendable.EntRoleID, agendable.DateFrom, agendable.DateTo).Any())
                {
                    throw new BusinessException(Textos.AgendableConAgendaAbierta);
                }
            }
            // The XML is always rebuilt from the current fields before saving.
            agendable.ConsolidatedXml = AppConfig.Mappers.AgendableQxGenerateXML(agendable);
            await agendableQxIO.Update(agendable).ConfigureAwait(false);
        }

        public IEnumerable<AgendableQx> Search(string desc)
        {
            var agendables = agendableQxIO.Search(Roles.AgendableQx, desc).ToList();
            return AppConfig.Mappers.AgendableQx(agendables);
        }

        public IEnumerable<AgendableQx> SearchByNombreApellido(string nombreApellido)
        {
            var agendables = agendableQxIO.Search(nombreApellido).ToList();
            return AppConfig.Mappers.AgendableQx(agendables);
        }

        public IEnumerable<AgendableQx> SearchByExternalID(string ExternalID, string EmpresaID, string ApellidoNombre = null)
        {
            var agendables = agendableQxIO.SearchByExternalID(Roles.AgendableQx,ExternalID, EmpresaID, ApellidoNombre).ToList();
            return AppConfig.Mappers.AgendableQx(agendables);
        }

        /// <summary>
        /// An omitted relationType reaches the IO as an empty string, not as null.
        /// </summary>
        public string GetExternalID(int agendableId, string EmpresaID, string relationType = "")
        {
            return agendableQxIO.GetExternalID(Roles.AgendableQx, agendableId, EmpresaID, relationType);
        }

        public void Insert(AgendableQx agendable)
        {
            if (agendable == null) { throw new ArgumentNullException(nameof(agendable)); }
            // This is called whether or not any date is set, unlike in UpdateAsync, and before the
            // XML is generated.
            Date.ValidateAgendableQxDates(agendable);
            // A caller-supplied XML is kept, and one is generated only when the property is null.
            agendable.ConsolidatedXml = agendable.ConsolidatedXml ?? AppConfig.Mappers.AgendableQxGenerateXML(agendable);
            agendableQxIO.InsertRole(agendable);
        }
    }
}

/*
 * Professionals are read and written through a ProfesionalIO, and Update also consults an
 * AgendasRepository. Both are built from the same DBContext, so the agenda check runs on the same
 * connection and transaction as the write. Update refuses the change when GetAgendasOutOfRange
 * returns any agenda for the new dates. Update and InsertAsync generate ConsolidatedXml only when
 * none is set.
 */
using Zenmevo.Webfeel.IO;
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    public class ProfesionalesRepository : ServiceWithDbContext
    {
        private readonly ProfesionalIO profesionalIO;
        private readonly AgendasRepository agendasRepository;

        public ProfesionalesRepository(DBContext dBContext) : base(dBContext)
        {
            profesionalIO = new ProfesionalIO(_dbContext.Connection, _dbContext.Transaction);
            agendasRepository = new AgendasRepository(_dbContext);
        }

        public Profesional Get(int entRoleID)
        {
            return profesionalIO.Get(entRoleID);
        }

        public Profesional Get(string entityID, Roles rol = Roles.Profesional)
        {
            return profesionalIO.Get(entityID, rol);
        }

        public IEnumerable<Profesional> GetMany(IEnumerable<int> entRoleIDs)
        {
            // An empty id list returns an empty list without querying. A null list makes Any throw
            // ArgumentNullException.
            if (!entRoleIDs.Any()) return new List<Profesional>();
            return profesionalIO.GetMany(entRoleIDs);
        }

        public IEnumerable<Profesional> GetAll()
        {
            return profesionalIO.GetAll(Roles.Profesional);
        }

        public async Task<Profesional> Update(Profesional profesional)
        {
            if (profesional == null) throw new ArgumentNullException(nameof(profesional));

            // The agenda check runs only when at least one bound of the date range is set.
            if (profesional.DateFrom != null || profesional.DateTo != null)
            {
                var agendas = agendasRepository.GetAgendasOutOfRange(profesional.EntRoleID, profesional.DateFrom, profesional.DateTo);

                if (agendas.Any())
                {
                    // Any agenda returned for the new range aborts the update before anything is
                    // written.
                    throw new BusinessException(Textos.AgendableConAgendaAbierta);
                }
            }


            // An existing ConsolidatedXml is kept; one is generated only when it is null.
            profesional.ConsolidatedXml = profesional.ConsolidatedXml ?? AppConfig.Mappers.ProfesionalGenerateXML(profesional);
            await profesionalIO.Update(profesional).ConfigureAwait(false);
            return profesional;
        }
        public async Task<IEnumerable<Profesional>> GetAllAsync()
        {
            return await profesionalIO.GetAllAsync(Roles.Profesional).ConfigureAwait(false);
        }

        public IEnumerable<Profesional> Search(string desc)
        {
            return profesionalIO.Search(Roles.Profesional, desc);
        }

        public async Task<Profesional> InsertAsync(Profesional profesional)
        {
            if (profesional == null) throw new ArgumentNullException(nameof(profesional));
            profesional.ConsolidatedXml = profesional.ConsolidatedXml ?? AppConfig.Mappers.ProfesionalGenerateXML(profesional);
            // Only the EntRoleID of the inserted role is copied back. The object returned is the
            // argument itself.
            var newRol = await profesionalIO.InsertRoleAsync(profesional).ConfigureAwait(false);
            profesional.EntRoleID = newRol.EntRoleID;
            return profesional;
        }
    }
}

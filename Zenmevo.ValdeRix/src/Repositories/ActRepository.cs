/*
 * Reads, filters, pages and writes Act records by handing each call to a new ActIO built from the
 * DBContext's connection and transaction. Every ActIO gets that same connection and transaction,
 * so all work done through one repository instance joins whatever transaction the context holds.
 * The repository keeps no state of its own beyond the inherited context. Its own logic is argument
 * checking before the call goes down: a participation type needs an entity role, a date range must
 * not run backwards, a written act must not be null, and paged queries have page and page size
 * coerced into range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    /// <summary>
    /// _dbContext comes from ServiceWithDbContext. Nothing in this class opens, closes or disposes
    /// the connection; each method only borrows it for one ActIO.
    /// </summary>
    public class ActRepository : ServiceWithDbContext
    {
        /// <summary>
        /// The context given here is kept by the base class and read by the methods below as
        /// _dbContext.
        /// </summary>
        public ActRepository(DBContext dBContext) : base(dBContext) { }

        /// <summary>
        /// Looks the act up by its string ActID. The int overload below looks it up by sequence id
        /// instead. What comes back when nothing matches is decided by ActIO.Get.
        /// </summary>
        public Act Get(string ActID)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.Get(ActID);
        }

        public Act Get(int actSequenceID)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.Get(actSequenceID);
        }


        /// <summary>
        /// Uses the same two keys as Get, but calls ActIO.GetWithParticipation instead.
        /// </summary>
        public Act GetWithParticipation(string ActID)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetWithParticipation(ActID);
        }

        public Act GetWithParticipation(int actSequenceID)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetWithParticipation(actSequenceID);
        }

        /// <summary>
        /// Obtener las actividades cuyos participantes participen en las actividades de los participantes en la lista
        /// </summary>
        /// <param name="ParticipationPairs"></param>
        /// <returns></returns>
        [Obsolete("Este método se puede reemplazar por GetFiltered")]
        public IEnumerable<Act> GetActsByParticipations(List<(int? EntRoleID, List<int> ParticipationType)> participationPairs = null, int? ActTypeID = null, IEnumerable<int?> ActTypeIDs = null, DateTime? DateFrom = null, DateTime? DateTo = null)
        {
            // participationPairs may be null, since its default is null; the pairs are checked
            // only when given.
            participationPairs?.ForEach(pair =>
            {
                // The first pair with a ParticipationType list but no EntRoleID throws
                // ArgumentException before any query runs. A pair with a role and a null type list
                // passes. Example: (null, [2]) throws, (15, null) passes.
                if (pair.ParticipationType != null && !pair.EntRoleID.HasValue)
                {
                    throw new System.ArgumentException(Textos.ParametrosIncorrectos);
                }
            });

            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);

            return io.GetActsByParticipations(participationPairs, ActTypeID, ActTypeIDs, DateFrom, DateTo);
        }


        /// <summary>
        /// usaTablaTemp is passed to ActIO.GetFiltered unchanged.
        /// </summary>
        public IEnumerable<Act> GetFiltered(int? EntRoleID = null, int? ParticipationType = null, int? ActTypeID = null, DateTime? DateFrom = null, DateTime? DateTo = null, bool usaTablaTemp = false)
        {
            // A ParticipationType is accepted only together with an EntRoleID. ParticipationType 3
            // with EntRoleID null throws ArgumentException.
            if (ParticipationType != null && EntRoleID == null)
            {
                throw new System.ArgumentException(Textos.ParametrosIncorrectos);
            }

            // Only a range with both ends set and reversed fails, and it throws BusinessException
            // rather than ArgumentException. Equal dates pass, and so does a range with either end
            // null. Example: DateTo one day before DateFrom throws.
            if (DateFrom != null && DateTo != null && DateTo < DateFrom)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);

            return io.GetFiltered(EntRoleID, ParticipationType, ActTypeID, DateFrom, DateTo, usaTablaTemp);
        }

        /// <summary>
        /// Runs the same two checks as GetFiltered. It also accepts ActTypeIDs alongside the single
        /// ActTypeID, and both are forwarded as given.
        /// </summary>
        public IEnumerable<Act> GetFilteredWithParticipation(int? EntRoleID = null, int? ParticipationType = null, int? ActTypeID = null, IEnumerable<int?> ActTypeIDs = null, DateTime? DateFrom = null, DateTime? DateTo = null)
        {
            if (ParticipationType != null && EntRoleID == null)
            {
                throw new System.ArgumentException(Textos.ParametrosIncorrectos);
            }

            if (DateFrom != null && DateTo != null && DateTo < DateFrom)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);

            return io.GetFilteredWithParticipation(EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo);
        }

        public (IEnumerable<Act> Acts, int TotalCount) GetFilteredWithParticipationPaginated(
            int? EntRoleID = null,
            int? ParticipationType = null,
            int? ActTypeID = null,
            IEnumerable<int?> ActTypeIDs = null,
            DateTime? DateFrom = null,
            DateTime? DateTo = null,
            int page = 1,
            int pageSize = 20)
        {
            if (ParticipationType != null && EntRoleID == null)
            {
                throw new System.ArgumentException(Textos.ParametrosIncorrectos);
            }

            if (DateFrom != null && DateTo != null && DateTo < DateFrom)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            // A page below 1 is coerced, not rejected: page 0 or -5 becomes 1.
            if (page < 1)
            {
                page = 1;
            }

            // A size outside 1..100 falls back to the default 20, not to the nearest bound. For
            // example, 150 becomes 20, 0 becomes 20, and 100 stays 100.
            if (pageSize < 1 || pageSize > 100)
            {
                pageSize = 20;
            }

            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);

            return io.GetFilteredWithParticipationPaginated(EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo, page, pageSize);
        }

        /// <summary>
        /// relHistorico defaults to the HistoryComponent relationship code; callers may pass
        /// another code.
        /// </summary>
        public IEnumerable<Act> GetHistory(string ActID, int relHistorico = (int)Act.Relationships.HistoryComponent)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetHistory(ActID, relHistorico);
        }

        public Act GetLastVersion(string ActID, int relHistorico = (int)Act.Relationships.HistoryComponent)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetLastVersion(ActID, relHistorico);
        }

        /// <summary>
        /// Finds the last version by entity role, participation type and act type rather than by
        /// ActID, with the same default relationship code.
        /// </summary>
        public Act GetLastVersion(int EntRoleID, int ParticipationType, int ActTypeID, int relHistorico = (int)Act.Relationships.HistoryComponent)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetLastVersion(EntRoleID, ParticipationType, ActTypeID, relHistorico);
        }

        /// <summary>
        /// relHistorico defaults to HistoryComponent and relHijo to ComponentOf. Both go to ActIO
        /// with ActTypeID unchanged.
        /// </summary>
        public IEnumerable<Act> GetRelated(string ActID, int ActTypeID, int relHistorico = (int)Act.Relationships.HistoryComponent, int relHijo = (int)Act.Relationships.ComponentOf)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetRelated(ActID, ActTypeID, relHistorico, relHijo);
        }

        public IEnumerable<Act> GetRelatedWithParticipation(string ActID, int ActTypeID, int relHistorico = (int)Act.Relationships.HistoryComponent, int relHijo = (int)Act.Relationships.ComponentOf)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetRelatedWithParticipation(ActID, ActTypeID, relHistorico, relHijo);
        }

        /// <summary>
        /// ActMood defaults to Fact. RoleIDs is passed on with no null or empty check.
        /// </summary>
        public Act GetLatestActFromSecuence(int EntRoleID, IEnumerable<int> RoleIDs, int ActTypeID, int ActMood = (int)Act.ActMoodType.Fact)
        {
            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetLatestActFromSecuence(EntRoleID, RoleIDs, ActTypeID, ActMood);
        }

        /// <summary>
        /// Null is rejected here, so ActIO never receives it. The int returned is whatever
        /// ActIO.Insert reports.
        /// </summary>
        public int Insert(Act acto)
        {
            if (acto == null) throw new ArgumentNullException(nameof(acto));

            return new ActIO(_dbContext.Connection, _dbContext.Transaction).Insert(acto);
        }

        public void Update(Act acto)
        {
            if (acto == null) throw new ArgumentNullException(nameof(acto));

            new ActIO(_dbContext.Connection, _dbContext.Transaction).Update(acto);
        }

        /// <summary>
        /// Awaits ActIO.UpdateAsync without ConfigureAwait, so the rest of the method resumes on
        /// the captured context, unlike Delete below.
        /// </summary>
        public async Task UpdateAsync(Act acto)
        {
            if (acto == null) throw new ArgumentNullException(nameof(acto));

            await new ActIO(_dbContext.Connection, _dbContext.Transaction).UpdateAsync(acto);
        }

        /// <summary>
        /// actID is not checked here; null or unknown ids go straight to ActIO.DeleteAct.
        /// ConfigureAwait(false) lets the rest of the method run off the caller's synchronization
        /// context.
        /// </summary>
        public async Task Delete(string actID)
        {
            await new ActIO(_dbContext.Connection, _dbContext.Transaction).DeleteAct(actID).ConfigureAwait(false);
        }

        public (IEnumerable<Act> Acts, int TotalCount) GetFilteredWithParticipationPaginatedV2(
            int? EntRoleID = null,
            int? ParticipationType = null,
            int? ActTypeID = null,
            IEnumerable<int?> ActTypeIDs = null,
            DateTime? DateFrom = null,
            DateTime? DateTo = null,
            int page = 1,
            int pageSize = 20)
        {
            if (ParticipationType != null && EntRoleID == null)
            {
                throw new System.ArgumentException(Textos.ParametrosIncorrectos);
            }

            if (DateFrom != null && DateTo != null && DateTo < DateFrom)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            if (page < 1)
            {
                page = 1;
            }

            // Unlike the first paginated method, V2 sets only a lower bound. pageSize 0 becomes
            // 20, but 500 is passed through unchanged.
            if (pageSize < 1)
            {
                pageSize = 20;
            }

            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);

            return io.GetFilteredWithParticipationPaginatedV2(EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo, page, pageSize);
        }

        /// <summary>
        /// Obtener múltiples actividades por sus ActIDs en una sola consulta batch
        /// </summary>
        /// <param name="actIds">Lista de ActIDs a buscar</param>
        /// <returns>IEnumerable de actividades encontradas</returns>
        public IEnumerable<Act> GetByActIds(IEnumerable<string> actIds)
        {
            // A null or empty input returns an empty sequence without touching the database. Any()
            // enumerates actIds once here and ActIO enumerates it again, so a lazily produced
            // sequence is evaluated twice.
            if (actIds == null || !actIds.Any())
                return Enumerable.Empty<Act>();

            ActIO io = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            return io.GetByActIds(actIds);
        }
    }
}

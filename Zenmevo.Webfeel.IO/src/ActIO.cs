/*
 * Reads and writes Act rows through Dapper on the connection and optional transaction held by the
 * base IO class. Each read builds a WHERE fragment, either fixed, from GetClausulas, or built
 * inline. It then hands the fragment to HaceGet (Act plus ActType), HaceGetConParticipation (also
 * participations and people) or one of the paginated helpers. Those helpers run one query and fold
 * the repeated rows into one Act per ActID through a dictionary. Version and relation lookups
 * follow ActRels rows, where an act's latest version is the ActIDOrigin of a history relation that
 * targets it. The write methods send multi-statement batches, so the caller's transaction decides
 * whether they commit together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

using Dapper;

namespace Zenmevo.Webfeel.IO
{
    /// <summary>
    /// Every command below passes _transaction, so work done through one instance joins whatever
    /// transaction it was built with.
    /// </summary>
    public class ActIO : IO
    {
        private const string sqlGetRelated = @"where Act.ActID in
(
	select ActRels.ActIDTarget
	from ActRels inner join Act on ActRels.ActIDTarget = Act.ActID and Act.ActTypeID = @ActTypeID --and ActRels.RelTypeID = {0} -- esto está comentado porque el la BD de SYLARIA están grabados con RelTypeID en NULL
	where ActRels.ActIDOrigin = (
		-- buscamos última versión del acto padre
		select isnull(ActRels.ActIDOrigin, Act.ActID) from Act 
		left join ActRels on Act.ActID = ActRels.ActIDTarget and ActRels.RelTypeID = {1}
		where Act.ActID = @ActID
	)
)
order by LastUpdateDT
";

        /// <summary>
        /// A null transaction makes each command run on the connection without an explicit
        /// transaction.
        /// </summary>
        public ActIO(IDbConnection connection, IDbTransaction tran = null) : base(connection, tran)
        {
        }

        /// <summary>
        /// Single throws when no act has this ActID; the dictionary in HaceGet keeps at most one
        /// act per ActID.
        /// </summary>
        public Act Get(string ActID) => HaceGet("WHERE Act.ActID = @ActID", new { ActID }).Single();
        
        /// <summary>
        /// ActSequenceID is not in the select list but can still be filtered on; Single throws when
        /// no act matches.
        /// </summary>
        public Act Get(int actSequenceID) => HaceGet("WHERE ActSequenceID = @actSequenceID", new { actSequenceID }).Single();
        
        /// <summary>
        /// Unlike the other lookups, a missing act yields null here instead of an exception.
        /// </summary>
        public Act GetWithParticipation(string ActID) => HaceGetConParticipation("WHERE Act.ActID = @ActID", new { ActID }).SingleOrDefault();
        
        /// <summary>
        /// Single throws when the sequence number matches no act.
        /// </summary>
        public Act GetWithParticipation(int actSequenceID) => HaceGetConParticipation("WHERE ActSequenceID = @actSequenceID", new { actSequenceID }).Single();


        /// <summary>
        /// get pairs (EntRoleID[, ParticipationType]) of acts
        /// </summary>
        public IEnumerable<Act> GetActsByParticipations(List<(int? ParticipationType, List<int> EntRoleIDs)> participationPairs = null, int? ActTypeID = null,
            IEnumerable<int?> ActTypeIDs = null, DateTime? DateFrom = null, DateTime? DateTo = null)
        {
            // Each entry becomes one condition; all of them are joined with AND at the end.
            var clausulas = new List<string>();
            List<string> participations = new List<string>();
            if (participationPairs != null)
            {
                // The tuple's ParticipationType value is written as the Participation.EntRoleID
                // literal, and the EntRoleIDs list becomes the Participation.ParticipationType IN
                // list.
                participationPairs.ForEach(pair =>
                {
                    // A pair with a non-empty list but no ParticipationType throws; a pair with
                    // neither is skipped without effect.
                    if (pair.EntRoleIDs.Count > 0 && !pair.ParticipationType.HasValue)
                    {
                        throw new ArgumentException();
                    }
                    if (pair.ParticipationType.HasValue)
                    {
                        // Example: the pair (5, [1, 2]) yields "(Participation.EntRoleID = 5  AND
                        // Participation.ParticipationType IN (1, 2) )", and (5, []) yields the
                        // EntRoleID test alone. The values are inlined as text rather than passed
                        // as parameters.
                        string extraClausula = pair.EntRoleIDs.Count > 0 ? " AND Participation.ParticipationType IN (" + string.Join(", ", pair.EntRoleIDs) + ") " : "";
                        participations.Add($"(Participation.EntRoleID = {pair.ParticipationType} { extraClausula})");
                    }
                });
                // Example: two kept pairs become "(...) OR (...)", so a participation row passes
                // if it satisfies any one pair.
                string cartesianClausula = participations.Any() ? string.Join(" OR ", participations) : "";
                // The HAVING count equals the number of pairs with a ParticipationType, so an act
                // qualifies only when it has a distinct EntRoleID for each such pair.
                if (participations.Any())
                    clausulas.Add($"Act.ActID IN (SELECT ActID FROM Participation WHERE " + cartesianClausula + " GROUP BY ActID HAVING COUNT(DISTINCT EntRoleID ) = " + participations.Count + ")");
            }

            // Passed as the @ActTypeID parameter.
            if (ActTypeID.HasValue)
            {
                clausulas.Add("Act.ActTypeID = @ActTypeID");
            }

            // The list is inlined as literals; when both ActTypeID and ActTypeIDs are given, an
            // act must satisfy both.
            if ((ActTypeIDs != null) && ActTypeIDs.Any())
            {
                clausulas.Add("Act.ActTypeID IN (" + string.Join(", ", ActTypeIDs.Select(atid => atid.ToString()).ToArray()) + ")");
            }

            // With no conditions the filter is empty and every act is loaded.
            var filtro = clausulas.Any() ? "WHERE " + string.Join(" AND ", clausulas) : "";

            // Only @ActTypeID is sent as a parameter; every other condition is already literal
            // text in the filter.
            return HaceGetConParticipation(filtro, new { ActTypeID });
        }        

        public IEnumerable<Act> GetFiltered(int? EntRoleID = null, int? ParticipationType = null, int? ActTypeID = null, DateTime? DateFrom = null, DateTime? DateTo = null, bool usaTablaTemp = false)
        {
            // GetClausulas only emits a participation test keyed on EntRoleID, so a
            // ParticipationType without one would be ignored; it is rejected instead.
            if (ParticipationType.HasValue && (!EntRoleID.HasValue))
            {
                throw new ArgumentException();
            }

            // usaTablaTemp makes GetClausulas drop the participation subquery, because HaceGet
            // then filters through the #parttemp join.
            var clausulas = GetClausulas(EntRoleID, ParticipationType, ActTypeID, null, DateFrom, DateTo, usaTablaTemp);            

            // The dates are sent as strings widened to the start and the end of their day, so a
            // range ending on some day includes acts that end later that same day. EntRoleID and
            // ParticipationType must be in this object even with usaTablaTemp, because the
            // temp-table statement references them.
            return HaceGet(clausulas, new { EntRoleID, ParticipationType, ActTypeID, DateFrom = DateFrom?.ToString("yyyy-MM-dd 00:00:00"), DateTo = DateTo?.ToString("yyyy-MM-dd 23:59:59") }, usaTablaTemp);
        }

        public IEnumerable<Act> GetFilteredWithParticipation(int? EntRoleID = null, int? ParticipationType = null, int? ActTypeID = null, IEnumerable<int?> ActTypeIDs = null, DateTime? DateFrom = null, DateTime? DateTo = null)
        {
            // Same rule as in GetFiltered: a ParticipationType is only meaningful together with an
            // EntRoleID.
            if (ParticipationType.HasValue && (!EntRoleID.HasValue))
            {
                throw new ArgumentException();
            }

            var clausulas = GetClausulas(EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo);

            // Here the dates keep their time part, because they are passed as DateTime values
            // rather than day-widened strings.
            return HaceGetConParticipation(clausulas, new { EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo });
        }

        public (IEnumerable<Act> Acts, int TotalCount) GetFilteredWithParticipationPaginated(int? EntRoleID = null, int? ParticipationType = null, int? ActTypeID = null, IEnumerable<int?> ActTypeIDs = null, DateTime? DateFrom = null, DateTime? DateTo = null, int page = 1, int pageSize = 20)
        {
            if (ParticipationType.HasValue && (!EntRoleID.HasValue))
            {
                throw new ArgumentException();
            }

            // Out-of-range input is corrected instead of rejected: page 0 or -3 becomes 1.
            if (page < 1) page = 1;
            // A size outside 1..100 resets to the default, not to the nearest bound: 150 gives 20,
            // not 100.
            if (pageSize < 1 || pageSize > 100) pageSize = 20;

            var clausulas = GetClausulas(EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo);

            return HaceGetConParticipationPaginated(clausulas, new { EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo }, page, pageSize);
        }

        public IEnumerable<Act> GetHistory(string ActID, int relHistorico = (int)Act.Relationships.HistoryComponent) => HaceGet($@"where Act.ActID in
(
	-- los históricos
	select ActRels.ActIDTarget
	from ActRels
	where ActRels.ActIDOrigin = (select ActIDOrigin from ActRels where ActIDTarget = @ActID) and ActRels.RelTypeID = {relHistorico} 
	-- el último
	union select ActIDOrigin from ActRels where ActIDTarget = @ActID and ActRels.RelTypeID = {relHistorico}
	-- el único (si no tiene ningún histórico)
	union select @ActID
)
order by LastUpdateDT
", new { ActID });

        /// <summary>
        /// isnull chooses the origin of a history relation that targets the act, or the act itself
        /// when there is none. An unknown ActID makes the subquery empty, so Single throws.
        /// </summary>
        public Act GetLastVersion(string ActID, int relHistorico = (int)Act.Relationships.HistoryComponent) => HaceGet($@"where ActID =
(
	select isnull(ActRels.ActIDOrigin, Act.ActID) from Act 
	left join ActRels on Act.ActID = ActRels.ActIDTarget and ActRels.RelTypeID = {relHistorico}
	where Act.ActID = @ActID
)
", new { ActID }).Single();

        /// <summary>
        /// Finds acts of the type in which EntRoleID takes part with that ParticipationType, and
        /// maps one of them to its latest version. SingleOrDefault returns null when none exists.
        /// </summary>
        public Act GetLastVersion(int EntRoleID, int ParticipationType, int ActTypeID, int relHistorico = (int)Act.Relationships.HistoryComponent) => HaceGet($@"where ActID =
(
	select top 1 isnull(ActRels.ActIDOrigin, Act.ActID) from Act 
	left join ActRels on Act.ActID = ActRels.ActIDTarget and ActRels.RelTypeID = {relHistorico}
	where 
		Act.ActTypeID = @ActTypeID
		AND
		Act.ActID IN(SELECT ActID FROM Participation WHERE Participation.EntRoleID = @EntRoleID AND Participation.ParticipationType = @ParticipationType)
)
", new { EntRoleID, ParticipationType, ActTypeID }).SingleOrDefault();

        
        /// <summary>
        /// relHijo fills {0} and relHistorico fills {1} of sqlGetRelated. The results come back as
        /// plain acts with empty participation lists.
        /// </summary>
        public IEnumerable<Act> GetRelated(string ActID, int ActTypeID, int relHistorico = (int)Act.Relationships.HistoryComponent, int relHijo = (int)Act.Relationships.ComponentOf) => HaceGet(string.Format(sqlGetRelated, relHijo, relHistorico), new { ActID, ActTypeID });

        /// <summary>
        /// Same related-act query as GetRelated, but each act also carries its current
        /// participations, roles and people.
        /// </summary>
        public IEnumerable<Models.Act> GetRelatedWithParticipation(string ActID, int ActTypeID, int relHistorico = (int)Act.Relationships.HistoryComponent, int relHijo = (int)Act.Relationships.ComponentOf) => HaceGetConParticipation(string.Format(sqlGetRelated, relHijo, relHistorico), new { ActID, ActTypeID });

        /// <summary>
        /// Builds a WHERE clause that ANDs the given filters, or returns an empty string when none
        /// apply so callers can append it unconditionally. Only Act columns and a Participation
        /// subquery are referenced, which lets the paginated query reuse the clause against Act
        /// alone.
        /// </summary>
        private static string GetClausulas(int? EntRoleID, int? ParticipationType, int? ActTypeID, IEnumerable<int?> ActTypeIDs, DateTime? DateFrom, DateTime? DateTo, bool usaTablaTemp = false)
        {
            var clausulas = new List<string>();

            if (EntRoleID.HasValue && !usaTablaTemp)
            {                
                // ParticipationType narrows only within the EntRoleID subquery; on its own it adds
                // nothing.
                var clausulaPar = ParticipationType.HasValue ? "AND Participation.ParticipationType = @ParticipationType" : "";
                clausulas.Add("Act.ActID IN (SELECT ActID FROM Participation WHERE Participation.EntRoleID = @EntRoleID " + clausulaPar + ")");
            }

            if (ActTypeID.HasValue)
            {
                clausulas.Add("Act.ActTypeID = @ActTypeID");
            }

            if (DateFrom.HasValue)
            {
                // Together with the DateTo test this is an overlap check where a NULL end counts
                // as open. Example: an act from day 5 to day 10 with a filter from day 8 to day 20
                // passes, since 10 >= 8 and 5 <= 20.
                clausulas.Add("(Act.ActDateTo >= @DateFrom OR Act.ActDateTo IS NULL)");
            }

            if (DateTo.HasValue)
            {
                clausulas.Add("(Act.ActDateFrom <= @DateTo OR Act.ActDateFrom IS NULL)");
            }

            if ((ActTypeIDs != null) && ActTypeIDs.Any())
            {
                // Inlined as literals, like in GetActsByParticipations.
                clausulas.Add("Act.ActTypeID IN (" + string.Join(", ", ActTypeIDs.Select(atid => atid.ToString()).ToArray()) + ")");
            }

            if (!clausulas.Any())
            {
                return "";
            }

            return "WHERE " + string.Join(" AND ", clausulas);
        }

        /// <summary>
        /// The text starts with INNER JOIN rather than WHERE, so HaceGet appends it right after its
        /// FROM Act join and it extends the join. Derived table X takes the highest ActSequenceID
        /// among acts of the type and mood in which EntRoleID participates. The outer joins then
        /// keep that act only if the participant's EntityRole has one of RoleIDs, which are inlined
        /// as literals.
        /// </summary>
        public Act GetLatestActFromSecuence(int EntRoleID, IEnumerable<int> RoleIDs, int ActTypeID, int ActMood = (int)Act.ActMoodType.Fact)
        {
            string sql = $@"
	INNER JOIN
		Participation P (NOLOCK) ON
			P.ActID = Act.ActID AND
			P.EntRoleID = @EntRoleID
	INNER JOIN
		EntityRole O (NOLOCK) ON
			O.EntRoleID = P.EntRoleID AND
			O.RoleID IN ({ string.Join(",", RoleIDs) })
	INNER JOIN
		(
		SELECT
			  P1.EntRoleID         
			, MAX(A1.ActSequenceID) MaxAct
		FROM
			Act A1 (NOLOCK)
			INNER JOIN
				Participation P1 (NOLOCK) ON
					P1.ActID = A1.ActID AND
					P1.EntRoleID = @EntRoleID AND
					A1.ActTypeID = @ActTypeID AND
					A1.ActMood = @ActMood
		GROUP BY P1.EntRoleID
		) X ON
			P.EntRoleID = X.EntRoleID AND
			Act.ActSequenceID = X.MaxAct
WHERE
	Act.ActTypeID = @ActTypeID AND
	Act.ActMood = @ActMood";

            // Returns null when no act qualifies. Several matching participation rows for the same
            // act collapse into one act in HaceGet.
            return HaceGet(sql, new { EntRoleID, ActTypeID, ActMood }).SingleOrDefault();
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="usaTablaTemp">Cuando es TRUE utiliza una tabla temporal y NO utiliza el FILTRO de ParticipationType y EntRoleID original.</param>
        private IEnumerable<Act> HaceGet(string clausulaWhere, object pars, bool usaTablaTemp = false)
        {            
            // The query is assembled in order: optional temp-table fill, select, optional temp
            // join, caller's clause, then optional recompile hint and drop.
            var query = "";
            
            if (usaTablaTemp)
            {
                // The temp table holds the act ids for @EntRoleID, optionally narrowed by
                // @ParticipationType, and replaces the IN subquery of GetClausulas.
                query += @"
SELECT ActId  into #parttemp FROM Participation WHERE Participation.EntRoleID = @EntRoleID
AND (@ParticipationType IS NULL OR Participation.ParticipationType = @ParticipationType)
";
            }

            // The ActType block starts with ActTypeID, the splitOn column, so the trailing columns
            // map to ActType. Reordering them or inserting a column named ActTypeID would change
            // the split.
            query += @"
SELECT Act.[ActID]
      ,Act.[ActConsolidatedXML]
      ,cast(Act.[ActDateFrom] as datetime)		ActDateFrom
      ,cast(Act.[ActDateTo] as datetime)		ActDateTo
      ,Act.[ActMood]
      ,Act.[ActTypeID]
      ,Act.[XSDPath]
      ,cast(Act.[ExternalAct] as int)			ExternalAct
      ,cast(Act.[CreationDT] as datetime)		CreationDT
      ,cast(Act.[LastUpdateDT] as datetime)		LastUpdateDT
      ,Act.[TXTData]
      ,Act.[XMLData]
      --,[ActSequenceID]
	  ,ActType.ActTypeID
	  ,ActType.ActTypeDesc
	  ,ActType.ActTypeSchema
	  ,ActType.ID_estado_registro		EstadoRegistroID
	  ,ActType.TipoEstudio
	  ,ActType.Material
	  ,ActType.Nombre
	  ,ActType.Categoria
	  ,ActType.Historico
	  ,ActType.ActoUnico
	  ,ActType.ActTypePathJson
	  ,ActType.RendererType
FROM Act
inner join ActType on ActType.ActTypeID = Act.ActTypeID
";

            if (usaTablaTemp)
            {
                query += @"
inner join #parttemp part on part.actid = act.actid
";
            }
            
            // The fragment may be a WHERE clause, a WHERE with ORDER BY, or joins followed by
            // WHERE, as in GetLatestActFromSecuence.
            query = query + " " + clausulaWhere;

            if (usaTablaTemp)
            {
                // The hint attaches to the preceding SELECT, and the temp table is dropped in the
                // same batch so it does not remain in the session.
                query += @"
option (recompile)
drop table #parttemp
";
            }

            // Collects one Act per ActID; repeated rows for an act, for example from extra joins,
            // reuse the first instance.
            var actos = new Dictionary<string, Act>();
            // The return value of Query is discarded. Dapper buffers by default, so the callback
            // has run for every row before the dictionary is read.
            _connection.Query<Act, ActType, Act>(query,
            (_acto, _actType) =>
            {
                Act acto;

                if (!actos.TryGetValue(_acto.ActID, out acto))
                {
                    acto = _acto;
                    // Participation is set to an empty list so callers never get null, even though
                    // this query loads no participations.
                    acto.Participation = new List<Participation>();
                    actos.Add(acto.ActID, acto);
                }
                if (_actType != null)
                {
                    acto.ActType = _actType;
                }

                return acto;
            }, pars, transaction: _transaction, splitOn: "ActTypeID", commandTimeout: 60);

            return actos.Values.AsEnumerable();
        }

        /// <summary>
        /// Same dictionary folding as HaceGet, but each row also carries one participation and its
        /// person. Acts without participations still come back, with an empty list. A participation
        /// is dropped when its EntityRole has a dateTo, and a DOB that ISDATE rejects becomes a
        /// fixed placeholder datetime instead of failing the cast.
        /// </summary>
        private IEnumerable<Act> HaceGetConParticipation(string clausulaWhere, object pars)
        {
            string query = @"
SELECT  
	Act.[ActID]
	,Act.[ActConsolidatedXML]
	,cast(Act.[ActDateFrom] as datetime)		ActDateFrom
	,cast(Act.[ActDateTo] as datetime)		ActDateTo
	,Act.[ActMood]
    ,Act.[ActTypeID]
	,Act.[XSDPath]
	,cast(Act.[ExternalAct] as int)			ExternalAct
	,cast(Act.[CreationDT] as datetime)		CreationDT
	,cast(Act.[LastUpdateDT] as datetime)		LastUpdateDT
	,Act.[TXTData]
	,Act.[XMLData]
	--,[ActSequenceID]
	,Participation.ParticipationType
	,Participation.EntRoleID
	,Participation.PARTICIPATIONLEVEL
	,EntityRole.EntRoleID
	,EntityRole.RoleID
	,Person.SurNames
	,Person.Names
	,Person.Sex
    ,Person.EntityId
	,case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
	,ActType.ActTypeID
	,ActType.ActTypeDesc
	,ActType.ActTypeSchema
	,ActType.ActTypePathJson
	,ActType.RendererType
	,ActType.ID_estado_registro		EstadoRegistroID
	,ActType.TipoEstudio
	,ActType.Material
	,ActType.Nombre
	,ActType.Categoria
	,ActType.Historico
	,ActType.ActoUnico
FROM Act 
left join Participation on Act.ActID = Participation.ActID
    AND NOT EXISTS (
        SELECT 1 FROM EntityRole er 
        WHERE er.EntRoleID = Participation.EntRoleID 
        AND er.dateTo IS NOT NULL
    )
left join EntityRole on Participation.EntRoleID = EntityRole.EntRoleID AND EntityRole.dateTo IS NULL
left join Person on EntityRole.EntityID = Person.EntityID
left join ActType on ActType.ActTypeID = Act.ActTypeID
" + clausulaWhere;

            var actos = new Dictionary<string, Act>();
            // Each row is cut into Act, Participation, PersonRole and ActType at the listed
            // columns, taken in order.
            _connection.Query<Act, Participation, Models.Entities.PersonRole, ActType, Act>(query,
                (_acto, _participation, _personRole, _actType) =>
                {
                    Act acto;

                    if (!actos.TryGetValue(_acto.ActID, out acto))
                    {
                        acto = _acto;
                        acto.Participation = new List<Participation>();
                        actos.Add(acto.ActID, acto);
                    }

                    // When the left join finds no participation, that part comes back null and
                    // nothing is added.
                    if (_participation != null)
                    {
                        // PersonRole may be null when no current EntityRole row matched.
                        _participation.PersonRole = _personRole;
                        acto.Participation.Add(_participation);
                    }
                    if (_actType != null)
                    {
                        acto.ActType = _actType;
                    }

                    return acto;
                }, pars, transaction: _transaction, splitOn: "ParticipationType,EntRoleID,ActTypeID");

            return actos.Values.AsEnumerable();
        }

        /// <summary>
        /// First counts the matching acts, then loads one page of them with their participations.
        /// </summary>
        private (IEnumerable<Act> Acts, int TotalCount) HaceGetConParticipationPaginated(string clausulaWhere, object pars, int page, int pageSize)
        {
            // Counts distinct acts with the same clause; the joins here carry no dateTo
            // conditions.
            string countQuery = @"
SELECT COUNT(DISTINCT Act.ActID)
FROM Act 
left join Participation on Act.ActID = Participation.ActID
left join EntityRole on Participation.EntRoleID = EntityRole.EntRoleID
left join Person on EntityRole.EntityID = Person.EntityID
left join ActType on ActType.ActTypeID = Act.ActTypeID
" + clausulaWhere;

            int totalCount = _connection.ExecuteScalar<int>(countQuery, pars, transaction: _transaction);
            
            // Example: page 3 with pageSize 20 skips 40 acts.
            int offset = (page - 1) * pageSize;

            // The inner subquery pages over Act alone, ordered by CreationDT descending with ActID
            // breaking ties so pages do not overlap. The outer query then loads all rows for those
            // ids. The connector is WHERE when the clause is empty and AND otherwise. The added
            // ParticipationType test keeps only matching participation rows, and since it sits in
            // the outer WHERE it also removes acts that have no such row.
            string query = @"
SELECT  
	Act.[ActID]
	,Act.[ActConsolidatedXML]
	,cast(Act.[ActDateFrom] as datetime)		ActDateFrom
	,cast(Act.[ActDateTo] as datetime)		ActDateTo
	,Act.[ActMood]
    ,Act.[ActTypeID]
	,Act.[XSDPath]
	,cast(Act.[ExternalAct] as int)			ExternalAct
	,cast(Act.[CreationDT] as datetime)		CreationDT
	,cast(Act.[LastUpdateDT] as datetime)		LastUpdateDT
	,Act.[TXTData]
	,Act.[XMLData]
	,Participation.ParticipationType
	,Participation.EntRoleID
	,Participation.PARTICIPATIONLEVEL
	,EntityRole.EntRoleID
	,EntityRole.RoleID
	,Person.SurNames
	,Person.Names
	,Person.Sex
    ,Person.EntityId
	,case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
	,ActType.ActTypeID
	,ActType.ActTypeDesc
	,ActType.ActTypeSchema
	,ActType.ActTypePathJson
	,ActType.RendererType
	,ActType.ID_estado_registro		EstadoRegistroID
	,ActType.TipoEstudio
	,ActType.Material
	,ActType.Nombre
	,ActType.Categoria
	,ActType.Historico
	,ActType.ActoUnico
FROM Act 
left join Participation on Act.ActID = Participation.ActID
left join EntityRole on Participation.EntRoleID = EntityRole.EntRoleID
left join Person on EntityRole.EntityID = Person.EntityID
left join ActType on ActType.ActTypeID = Act.ActTypeID
" + clausulaWhere + (string.IsNullOrEmpty(clausulaWhere) ? " WHERE " : " AND ") + @"
(@ParticipationType IS NULL OR Participation.ParticipationType = @ParticipationType)
AND Act.ActID IN (
	SELECT Act.ActID
	FROM Act
	" + clausulaWhere + @"
	ORDER BY Act.CreationDT DESC, Act.ActID
	OFFSET @Offset ROWS
	FETCH NEXT @PageSize ROWS ONLY
)
ORDER BY Act.CreationDT DESC, Act.ActID";

            // DynamicParameters copies the anonymous object's members and adds Offset and
            // PageSize.
            var paginatedPars = new DynamicParameters(pars);
            paginatedPars.Add("Offset", offset);
            paginatedPars.Add("PageSize", pageSize);

            var actos = new Dictionary<string, Act>();
            _connection.Query<Act, Participation, Models.Entities.PersonRole, ActType, Act>(query,
                (_acto, _participation, _personRole, _actType) =>
                {
                    Act acto;

                    if (!actos.TryGetValue(_acto.ActID, out acto))
                    {
                        acto = _acto;
                        acto.Participation = new List<Participation>();
                        actos.Add(acto.ActID, acto);
                    }

                    if (_participation != null)
                    {
                        _participation.PersonRole = _personRole;
                        acto.Participation.Add(_participation);
                    }
                    if (_actType != null)
                    {
                        acto.ActType = _actType;
                    }

                    return acto;
                }, paginatedPars, transaction: _transaction, splitOn: "ParticipationType,EntRoleID,ActTypeID");

            // TotalCount covers all matching acts, not just the ones in this page.
            return (actos.Values.AsEnumerable(), totalCount);
        }

        #region Methods to INSERT/UPDATE/DELETE

        /// <summary>
        /// Sends the Act insert, one Participation insert per entry and a final select in a single
        /// batch, and returns the identity captured right after the Act insert. Dates are written
        /// in the sortable "s" format, and TXTData is always stored as NULL.
        /// </summary>
        public int Insert(Act acto)
        {
            if (acto == null) throw new ArgumentNullException(nameof(acto));

            var sqlActCommand = $@"
INSERT INTO [dbo].[Act]
  ([ActID],[ActConsolidatedXML],[ActDateFrom],[ActDateTo],[ActMood],[ActTypeID],[XSDPath],[ExternalAct],[CreationDT],[LastUpdateDT],[TXTData],[XMLData])
VALUES 
  (@ActID,@ActConsolidatedXML,@ActDateFrom,@ActDateTo,@ActMood,@ActTypeID,@XSDPath,@ExternalAct,@CreationDT,@LastUpdateDT,NULL,@XMLData)

declare @actseq as int = scope_identity()
";

            // Each participation's ParticipationType and EntRoleID are interpolated as text, and
            // its ActID comes from @ActID. A null Participation list throws here before anything
            // is sent.
            foreach (var par in acto.Participation)
            {
                sqlActCommand += $@"
INSERT INTO [dbo].[Participation]
           ([ParticipationType],[EntRoleID],[ActID],[PARTICIPATIONLEVEL])
     VALUES
           ({par.ParticipationType},{par.EntRoleID},@ActID,NULL)
";
            }

            // @actseq was read before the participation inserts, so the value returned belongs to
            // the Act row.
            sqlActCommand += " select @actseq ";
            var pars = new
            {
                ActID = acto.ActID,
                ActConsolidatedXML = acto.ActConsolidatedXML,
                ActDateFrom = acto.ActDateFrom?.ToString("s"),
                ActDateTo = acto.ActDateTo?.ToString("s"),
                ActMood = (int)acto.ActMood,
                ActTypeID = acto.ActTypeID,
                XSDPath = acto.XSDPath,
                ExternalAct = acto.ExternalAct,
                CreationDT = acto.CreationDT.ToString("s"),
                LastUpdateDT = acto.LastUpdateDT.ToString("s"),
                XMLData = acto.XMLData
            };
             
            // A NULL identity is returned as 0.
            return _connection.QuerySingle<int?>(sqlActCommand, pars, _transaction) ?? 0;

        }

        public void Update(Act acto)
        {
            var sqlActCommand = $@"
UPDATE       
	Act
SET
	ActConsolidatedXML = @ActConsolidatedXML, 
	ActDateFrom = @ActDateFrom, 
	ActDateTo = @ActDateTo, 
	ActMood = @ActMood, 
	ActTypeID = @ActTypeID, 
	XSDPath = @XSDPath, 
	ExternalAct = @ExternalAct, 
	CreationDT = @CreationDT, 
	LastUpdateDT = @LastUpdateDT, 
	TXTData = NULL,
	XMLData = @XMLData
WHERE
	ActID = @ActID
";

            var pars = new
            {
                ActID = acto.ActID,
                ActConsolidatedXML = acto.ActConsolidatedXML,
                ActDateFrom = acto.ActDateFrom?.ToString("s"),
                ActDateTo = acto.ActDateTo?.ToString("s"),
                ActMood = (int)acto.ActMood,
                ActTypeID = acto.ActTypeID,
                XSDPath = acto.XSDPath,
                ExternalAct = acto.ExternalAct,
                CreationDT = acto.CreationDT.ToString("s"),
                LastUpdateDT = acto.LastUpdateDT.ToString("s"),
                XMLData = acto.XMLData
            };
            

            _connection.Execute(sqlActCommand, pars, _transaction);
        }

        /// <summary>
        /// Writes dataxml into both XML columns of every act of the hard-coded type whose XMLData
        /// StudyId text equals idStudy. The call is synchronous, and the method returns true
        /// whatever the number of rows changed.
        /// </summary>
        public async Task<bool> UpdateImage(string idStudy, string dataxml)
        {
            var sqlActCommand = @"
				UPDATE Act
				SET
					ActConsolidatedXML = @dataxml, 
					XMLData = @dataxml
				WHERE ActTypeID = 106374
						  AND XMLData.value('(/ACT/StudyId/text())[1]', 'nvarchar(200)') = @idStudy;
			";

            var pars = new
            {
                idStudy = idStudy,
                dataxml = dataxml
            };

            _connection.Execute(sqlActCommand, pars, _transaction);
            
            return true;
        }

        /// <summary>
        /// Same statement and parameters as Update, awaited through ExecuteAsync.
        /// </summary>
        public async Task UpdateAsync(Act acto)
        {
            var sqlActCommand = @"
				UPDATE       
					Act
				SET
					ActConsolidatedXML = @ActConsolidatedXML, 
					ActDateFrom = @ActDateFrom, 
					ActDateTo = @ActDateTo, 
					ActMood = @ActMood, 
					ActTypeID = @ActTypeID, 
					XSDPath = @XSDPath, 
					ExternalAct = @ExternalAct, 
					CreationDT = @CreationDT, 
					LastUpdateDT = @LastUpdateDT, 
					TXTData = NULL,
					XMLData = @XMLData
				WHERE
					ActID = @ActID
			";

            var pars = new
            {
                ActID = acto.ActID,
                ActConsolidatedXML = acto.ActConsolidatedXML,
                ActDateFrom = acto.ActDateFrom?.ToString("s"),
                ActDateTo = acto.ActDateTo?.ToString("s"),
                ActMood = (int)acto.ActMood,
                ActTypeID = acto.ActTypeID,
                XSDPath = acto.XSDPath,
                ExternalAct = acto.ExternalAct,
                CreationDT = acto.CreationDT.ToString("s"),
                LastUpdateDT = acto.LastUpdateDT.ToString("s"),
                XMLData = acto.XMLData
            };
            

            await _connection.ExecuteAsync(sqlActCommand, pars, _transaction);
        }

        #endregion


        /// <summary>
        /// One batch deletes the Act row, its CitaActos rows and every ActRels row where the act is
        /// origin or target.
        /// </summary>
        public async Task DeleteAct(string actID)
        {
            string sqlActCommand = @"
DELETE
	Act
WHERE
	ActID = @ActID

DELETE
	CitaActos
WHERE
	ActID = @ActID

DELETE
	ActRels
WHERE
	ActIDOrigin = @ActID
OR
	ActIDTarget = @ActID";

            await _connection.ExecuteAsync(sqlActCommand, new { ActID = actID }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes only the Act row; participations and relations are left as they are.
        /// </summary>
        public async Task DeleteActBR(string actID)
        {
            string sqlActCommand = @"
DELETE
	Act
WHERE
	ActID = @ActID";

            await _connection.ExecuteAsync(sqlActCommand, new { ActID = actID }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the act's participations, the ActRels rows that target it and
        /// MovimientoCuentaCorriente rows linked through ActId_Comprobante. The relation rows are
        /// captured with OUTPUT into a table variable and returned to the caller. Relations where
        /// the act is the origin are kept.
        /// </summary>
        public async Task<List<ActRel>> DeleteRelationsActBR(string actID)
        {
            string sqlActCommand = @"
DECLARE @DeletedRelations TABLE
(
	ActIDOrigin NVARCHAR(100),
	ActIDTarget NVARCHAR(100),
	RelTypeID INT,
	Negation BIT
)

DELETE
	PARTICIPATION 
WHERE
	ActID = @ActID
DELETE
	ActRels
OUTPUT
	deleted.ActIDOrigin,
	deleted.ActIDTarget,
	deleted.RelTypeID,
	deleted.Negation
INTO @DeletedRelations
WHERE
	ActIDTarget = @ActID
DELETE 
	MovimientoCuentaCorriente
WHERE 
	ActId_Comprobante = @ActID

SELECT
	ActIDOrigin,
	ActIDTarget,
	RelTypeID,
	Negation
FROM @DeletedRelations
";

            return (await _connection.QueryAsync<ActRel>(sqlActCommand, new { ActID = actID }, _transaction).ConfigureAwait(false)).ToList();
        }

        public async Task DeleteOdontograma(string actID)
        {
            // Removes the participations and the acts that are targets of relations from @ActID.
            // The origin act and the ActRels rows themselves remain.
            string sqlActCommand = @"
DELETE FROM PARTICIPATION
WHERE
	ActID in (SELECT ActIdTarget FROM ActRels WHERE ActIdOrigin = @ActID)

DELETE FROM ACT 
WHERE 
	ActId in (SELECT ActIdTarget FROM ActRels WHERE ActIdOrigin = @ActID)";
            
            await _connection.ExecuteAsync(sqlActCommand, new { ActID = actID }, _transaction).ConfigureAwait(false);
        }

        public async Task DeleteProblem(string actID, string entityID)
        {
            // Removes the link row for this act, then the PROBLEM and ENTITY rows for the
            // EntityID, with ENTITY deleted last.
            string sqlActCommand = @"
DELETE ACTPROBLEMLIST
WHERE
	ActID = @ActID
AND
	EntityID = @EntityID

DELETE PROBLEM
WHERE
	EntityID = @EntityID

DELETE ENTITY
WHERE
	EntityID = @EntityID
";

            await _connection.ExecuteAsync(sqlActCommand, new { ActID = actID, EntityID = entityID }, _transaction).ConfigureAwait(false);
        }

        public async Task DeleteMedicament(string actID, string entityID)
        {
            // Like DeleteProblem, but it also clears MEDICAMENT and MATERIAL before the ENTITY
            // row.
            string sqlActCommand = @"
DELETE ACTMEDICAMENTLIST
WHERE
	ActID = @ActID
AND
	EntityID = @EntityID

DELETE MEDICAMENT
WHERE
	EntityID = @EntityID

DELETE MATERIAL
WHERE
	EntityID = @EntityID

DELETE ENTITY
WHERE
	EntityID = @EntityID
";

            await _connection.ExecuteAsync(sqlActCommand, new { ActID = actID, EntityID = entityID }, _transaction).ConfigureAwait(false);
        }        

        /// <summary>
        /// Same filter building as the other overload, except that the list holds Roles values,
        /// which are cast to int before being inlined.
        /// </summary>
        public IEnumerable<Act> GetActsByParticipations(List<(int? ParticipationType, List<Roles> EntRoleIDs)> participationPairs = null, int? ActTypeID = null,
            IEnumerable<int?> ActTypeIDs = null, DateTime? DateFrom = null, DateTime? DateTo = null)
        {
            var clausulas = new List<string>();
            List<string> participations = new List<string>();

            if (participationPairs != null)
            {
                participationPairs.ForEach(pair =>
                {
                    if (pair.EntRoleIDs.Count > 0 && !pair.ParticipationType.HasValue)
                    {
                        throw new ArgumentException();
                    }
                    if (pair.ParticipationType.HasValue)
                    {
                        var extraClausula = pair.EntRoleIDs.Count > 0 ? " AND Participation.ParticipationType IN (" + string.Join(", ", pair.EntRoleIDs.Select(role => (int)role)) + ") " : "";
                        participations.Add($"(Participation.EntRoleID = { pair.ParticipationType.ToString() } {extraClausula})");
                    }
                });

                var cartesianClausula = participations.Any() ? string.Join(" OR ", participations) : "";
                if (participations.Any())
                    clausulas.Add($"Act.ActID IN (SELECT ActID FROM Participation WHERE {cartesianClausula} GROUP BY ActID HAVING COUNT(DISTINCT EntRoleID ) = " + participations.Count.ToString() + ")");
            }

            if (ActTypeID.HasValue)
            {
                clausulas.Add("Act.ActTypeID = @ActTypeID");
            }

            if ((ActTypeIDs != null) && ActTypeIDs.Any())
            {
                clausulas.Add("Act.ActTypeID IN (" + string.Join(", ", ActTypeIDs.Select(atid => atid.ToString()).ToArray()) + ")");
            }

            var filtro = clausulas.Any() ? "WHERE " + string.Join(" AND ", clausulas) : "";

            return HaceGetConParticipation(filtro, new { ActTypeID });
        }

        public (IEnumerable<Act> Acts, int TotalCount) GetFilteredWithParticipationPaginatedV2(int? EntRoleID = null, int? ParticipationType = null, int? ActTypeID = null, IEnumerable<int?> ActTypeIDs = null, DateTime? DateFrom = null, DateTime? DateTo = null, int page = 1, int pageSize = 20)
        {
            // Same precondition as the other paginated entry point.
            if (ParticipationType.HasValue && (!EntRoleID.HasValue))
            {
                throw new ArgumentException();
            }

            if (page < 1) page = 1;
            // Unlike the first paginated method, there is no upper limit on pageSize here.
            if (pageSize < 1) pageSize = 20;

            var clausulas = GetClausulas(EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo);

            return HaceGetConParticipationPaginatedV2(clausulas, new { EntRoleID, ParticipationType, ActTypeID, ActTypeIDs, DateFrom, DateTo }, page, pageSize);
        }

        public IEnumerable<Act> GetByActIds(IEnumerable<string> actIds)
        {
            if (actIds == null || !actIds.Any())
                return Enumerable.Empty<Act>();

            return HaceGetConParticipation("WHERE Act.ActID IN @ActIds", new { ActIds = actIds });
        }

        /// <summary>
        /// Counts first and returns early when nothing matches. Otherwise it picks one page of act
        /// ids in a CTE and joins the full rows to those ids.
        /// </summary>
        private (IEnumerable<Act> Acts, int TotalCount) HaceGetConParticipationPaginatedV2(string clausulaWhere, object pars, int page, int pageSize)
        {
            // First, get the total count of distinct acts
            string countQuery = @"
SELECT COUNT(DISTINCT Act.ActID)
FROM Act
left join Participation on Act.ActID = Participation.ActID
left join ActType on ActType.ActTypeID = Act.ActTypeID
" + clausulaWhere;

            int totalCount = _connection.ExecuteScalar<int>(countQuery, pars, transaction: _transaction);
            
            // Early return if there are no results
            if (totalCount == 0)
                return (Enumerable.Empty<Act>(), 0);

            // Example: page 2 with pageSize 50 gives offset 50.
            int offset = (page - 1) * pageSize;

            // ActDateFrom is in the DISTINCT list because SQL Server requires ORDER BY columns of
            // a SELECT DISTINCT to appear in the select list. Pages are ordered by ActDateFrom
            // descending, with ActID breaking ties. ActConsolidatedXML is not selected, and
            // XMLData is returned only for the listed type ids and NULL for all others.
            string query = @"
;WITH PagedActIds AS (
    SELECT DISTINCT Act.ActID, Act.ActDateFrom
    FROM Act
    left join Participation on Act.ActID = Participation.ActID
    left join ActType on ActType.ActTypeID = Act.ActTypeID
    " + clausulaWhere + @"
    ORDER BY Act.ActDateFrom DESC, Act.ActID
    OFFSET @Offset ROWS
    FETCH NEXT @PageSize ROWS ONLY
)
SELECT
	Act.[ActID]
	,cast(Act.[ActDateFrom] as datetime)		ActDateFrom
	,cast(Act.[ActDateTo] as datetime)		ActDateTo
	,Act.[ActMood]
    ,Act.[ActTypeID]
	,Act.[XSDPath]
	,cast(Act.[ExternalAct] as int)			ExternalAct
	,cast(Act.[CreationDT] as datetime)		CreationDT
	,cast(Act.[LastUpdateDT] as datetime)		LastUpdateDT
	,Act.[TXTData]
	,CASE WHEN Act.ActTypeID IN (3, 303, 106371) THEN Act.[XMLData] ELSE NULL END AS [XMLData]
	,Participation.ParticipationType
	,Participation.EntRoleID
	,Participation.PARTICIPATIONLEVEL
	,EntityRole.EntRoleID
	,EntityRole.RoleID
	,Person.SurNames
	,Person.Names
	,Person.Sex
    ,Person.EntityId
	,case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
	,ActType.ActTypeID
	,ActType.ActTypeDesc
	,ActType.ActTypeSchema
	,ActType.ActTypePathJson
	,ActType.RendererType
	,ActType.ID_estado_registro		EstadoRegistroID
	,ActType.TipoEstudio
	,ActType.Material
	,ActType.Nombre
	,ActType.Categoria
	,ActType.Historico
	,ActType.ActoUnico
FROM Act
INNER JOIN PagedActIds ON Act.ActID = PagedActIds.ActID
left join Participation on Act.ActID = Participation.ActID
left join EntityRole on Participation.EntRoleID = EntityRole.EntRoleID
left join Person on EntityRole.EntityID = Person.EntityID
left join ActType on ActType.ActTypeID = Act.ActTypeID
ORDER BY Act.ActDateFrom DESC, Act.ActID";

            // Offset and PageSize are added on top of the caller's filter parameters.
            var paginatedPars = new DynamicParameters(pars);
            paginatedPars.Add("Offset", offset);
            paginatedPars.Add("PageSize", pageSize);

            var actos = new Dictionary<string, Act>();
            // Splits each row and folds it per ActID exactly as in HaceGetConParticipation.
            _connection.Query<Act, Participation, Models.Entities.PersonRole, ActType, Act>(query,
                (_acto, _participation, _personRole, _actType) =>
                {
                    Act acto;

                    if (!actos.TryGetValue(_acto.ActID, out acto))
                    {
                        acto = _acto;
                        acto.Participation = new List<Participation>();
                        actos.Add(acto.ActID, acto);
                    }

                    if (_participation != null)
                    {
                        _participation.PersonRole = _personRole;
                        acto.Participation.Add(_participation);
                    }
                    if (_actType != null)
                    {
                        acto.ActType = _actType;
                    }

                    return acto;
                }, paginatedPars, transaction: _transaction, splitOn: "ParticipationType,EntRoleID,ActTypeID");

            return (actos.Values.AsEnumerable(), totalCount);
        }
    }
}

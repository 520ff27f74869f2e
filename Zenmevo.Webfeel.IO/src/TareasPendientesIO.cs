/*
 * Reads pending tasks from the act tables for a logged-in entity, either as full rows or as a
 * check that at least one exists. Both paths first look up the entity's EntRoleID in the given
 * role. They then build SQL by plain text substitution: placeholders such as @RoleClause and
 * @ResponsableClause become "1=1" when no person filter applies. Otherwise they become a fragment
 * that matches the task's responsible role against LoggedPersonRoleIDs, or its responsible person
 * against that EntRoleID. Search maps the rows to TareaPendienteDTO, and ExistenTareas turns
 * ExistenTareasPendientes' count into a bool.
 */
using Zenmevo.Webfeel.Models.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zenmevo.Webfeel.IO
{

    public class TareasPendientesIO : IO
    {
        /// <summary>
        /// transaction defaults to null, so these queries can also run on the bare connection
        /// outside any transaction.
        /// </summary>
        public TareasPendientesIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Calls GetTareasPendientes with oneRow left false, so every matching row is fetched, then
        /// hands the TareaDTO list to TareaDTO.GetTareasPendientes to build the result.
        /// </summary>
        public List<TareaPendienteDTO> Search(string EntityId, int RoleId, List<int> LoggedPersonRoleIDs, bool allTask)
        {
            var task = GetTareasPendientes(EntityId, RoleId, LoggedPersonRoleIDs, allTask);
            return TareaDTO.GetTareasPendientes(task);
        }

        /// <summary>
        /// True when ExistenTareasPendientes reads a row; its SQL selects TOP 1, so the count it
        /// returns is 0 or 1.
        /// </summary>
        public bool ExistenTareas(string EntityId, int RoleId, List<int> LoggedPersonRoleIDs, bool allTask)
        {
            return ExistenTareasPendientes(EntityId, RoleId, LoggedPersonRoleIDs, allTask) > 0;
        }

        /// <summary>
        /// oneRow puts TOP 1 into both SELECTs through GetQuantityFilter. allTask skips the role
        /// lookup and leaves the person filters as "1=1", so tasks come back whoever is
        /// responsible. The batch also carries a second SELECT: patients whose blog threads have a
        /// comment from another user newer than the current user's latest log entry.
        /// </summary>
        public List<TareaDTO> GetTareasPendientes(string EntityId, int RoleId, List<int> LoggedPersonRoleIDs, bool allTask, bool oneRow = false)
        {

            // Finds the logged person's EntRoleID for the entity in the requested role; that id
            // later stands in for @Erid and @currentUserId.
            const string roleIdQuery = "SELECT EntRoleID FROM ENTITYROLE WITH (NOLOCK) WHERE EntityId = @EntityId AND ROLEID = @RoleId;";

            var roleIdParams = new
            {
                EntityId,
                RoleId,
            };

            // With allTask the id is -1, the value that keeps the filters off below. Otherwise
            // SingleOrDefault gives 0 when the entity has no row in that role and throws if it has
            // more than one. Because 0 is not -1, the filters then still apply, matched against 0.
            var idErPersonaLogueada = allTask ? -1 : DapperIO.Query<int>(
                                                                                    _connection,
                                                                                    roleIdQuery,
                                                                                    roleIdParams, 
                                                                                    _transaction, 
                                                                                    true, 
                                                                                    null, 
                                                                                    null)
                                                                         .SingleOrDefault();

            // The batch first fills the @Act table variable with acts that are in the date window,
            // still open (ActDateTo null or the zero date), and either mood 25 or contact acts.
            // This lets the heavy joins work on fewer rows. The main SELECT keeps
            // ParticipationType 998 rows and joins the role-10 participant as patient, the case
            // manager, and the responsible person named in XMLData. It drops acts that are the
            // target of a type-2 ActRels link, reapplies the filters with the role and XML checks,
            // and lists open-ended acts first.
            string query = @" 

declare @SDateFrom  VARCHAR(20) = SUBSTRING (REPLACE (try_convert (VARCHAR , @DateFrom, 121), ' ', 'T'  )  , 0 ,20)
declare @SDateTo  VARCHAR(20) = SUBSTRING (REPLACE (try_convert (VARCHAR , @DateTo, 121), ' ', 'T'  )  , 0 ,20)
declare @SDateFromEvaluacion  VARCHAR(20) = SUBSTRING (REPLACE (try_convert (VARCHAR , @DateFromEvaluacion, 121), ' ', 'T'  )  , 0 ,20)

DECLARE @Act AS TABLE(Actid varchar(50) PRIMARY KEY ) 

-- Por performace, primero, agregamos a @Act los actos mood 25 y los que sean de contacto. Con actDateFrom desde fecha difenrentes segun sean evaluaciones o no
insert into @Act (Actid)
            select Act.Actid from Act  with (nolock)
			 where 
			(
		        ( 
					(  ( act.actDateFrom>= @sDateFrom and act.actTypeID<> @EvaluacionActID) or  ( act.actDateFrom >= @sDateFromEvaluacion and act.actTypeID = @EvaluacionActID)) 
					and act.actDateFrom <= @sDateTo 
					and ( Act.ActDateTo is null or ActDateTo ='0001-01-01T00:00:00')
				) 
				and
				(
					(Act.ActMood = @Mood and(1=1)				
					-- and act.xmldata.exist('//TareaVisiblePara[.=1]') > 0 and Act.ActTypeId <> @ContactoActID
					)
				    or
					( Act.ActTypeId = @ContactoActID and(1=1)    
					-- and act.xmldata.exist('//EstadoTarefaResponsable[.=@EstadoTarefa]') > 0
					)
				)
            )

-- Acá sí traemos las tareas pendientes para ls actos que estan en @Act
			SELECT 
				" + GetQuantityFilter(oneRow) + @" 
				Part.EntRoleID, Part.ParticipationType, Part.ActID, 
				Act.ActConsolidatedXML, Act.ActTypeID, Act.ActDateFrom, Act.ActDateTo, Act.ActMood, Act.XMLData,  Act.XSDPath,
				f.surnames,f.names,rtrim(f.surnames + ' ' + f.names) fullname, f.dob, f.EntityID, f.PatientERID, CaseM.CaseManager,
				responsable.Responsable_Tarea_Nombre,
				dbo.DescripcionRoles(act.xmldata.value('(//Responsable_Tarefa_Rol)[1]', 'varchar(10)')) as Responsable_Tarea_Rol
				FROM Act  Act (NOLOCK)
				inner join @Act mAct on mAct.Actid = Act.ActID
				INNER JOIN Participation Part (NOLOCK) ON Part.ActID = Act.ActID and Part.ParticipationType = 998

				INNER JOIN	(
							select c.EntityID, c.RoleID, c.EntRoleID, c.EntRoleID PatientERID, b.actid, d.names, d.surnames, d.dob
							FROM participation b (NOLOCK) INNER JOIN entityRole c (NOLOCK) on b.entroleid= c.entroleID and c.roleid= 10
							left join person d (NOLOCK) on c.entityid= d.entityid
							) f on f.actid = Part.actid

				left join	(
							select p.SurNames +', ' + p.Names as CaseManager,p.EntityID as CaseEntID,e.EntRoleID as CaseERID
							from EntityRole e (NOLOCK)left join Person p (NOLOCK) on e.entityID = p.entityID
							) caseM on (	  Part.EntRoleID= caseM.CaseERID 
							              and Part.ParticipationType<>10 
										  and Part.ParticipationType <> 0 
										  -- and (@RoleClause)	
										)

				LEFT JOIN	(
							select p.SurNames +', ' + p.Names as Responsable_Tarea_Nombre,p.EntityID as CaseEntID,e.EntRoleID as RespERID
							from EntityRole e (NOLOCK)left join Person p on e.entityID = p.entityID 
							) responsable on RespERID = act.xmldata.value('(//Responsable_Tarefa_Persona)[1]', 'varchar(10)')

				left join	ActRels(nolock) on act.ActID = actrels.ActIDTarget and actrels.RelTypeID = 2
            
			WHERE actRels.RelTypeID is null 
			and (
					(
					       ( (act.actDateFrom >= @DateFrom and act.actTypeID<> @EvaluacionActID) or (act.actDateFrom >= @DateFromEvaluacion and act.actTypeID = @EvaluacionActID)) 
					    and act.actDateFrom <= @DateTo 
						and ( Act.ActDateTo is null or ActDateTo ='0001-01-01T00:00:00')
					) 
					and
					(
							(     Act.ActMood = @Mood   
                              and (@RoleClause) 
							  and act.xmldata.exist('//TareaVisiblePara[.=1]') > 0 and Act.ActTypeId <> @ContactoActID  )
						or
							(     Act.ActTypeId = @ContactoActID 
                              and (@ResponsableClause)  
							  and act.xmldata.exist('//EstadoTarefaResponsable[.=@EstadoTarefa]') > 0 )
					)
                )
            
			ORDER BY 
					case when Act.ActDateTo is Null then 0 else 1 end, 
					Responsable_Tarea_Rol, 
					Act.ActDateFrom;

            select
			" + GetQuantityFilter(oneRow) + @"
			pe.EntityID, bup.PatientId, pe.Names, pe.SurNames, pe.DOB, bup.LastCommentDateTime, bup.LastUserAccessDateTime 
			from (
					select PatientId, LastCommentDateTime, LastUserAccessDateTime 
					from (
							select bt.PatientId , max(bc.CreationDate) LastCommentDateTime, max(bl.[Datetime]) LastUserAccessDateTime 
							from BlogThread bt
							inner join BlogComment bc on bc.threadId = bt.threadId and bc.UserID<> @currentUserId 
							inner join [dbo].[BlogLog] bl on bl.threadId = bt.ThreadId and bl.UserID= @currentUserId 
							group by bt.PatientId 
							) bu
					where bu.LastCommentDateTime > bu.LastUserAccessDateTime
					) bup
            inner join EntityRole er on er.EntRoleID = bup.PatientId
            inner join Person pe on pe.EntityID = er.EntityID";

            // Both fragments start as "1=1" so the substituted clauses are neutral. Any id other
            // than -1 narrows them to tasks whose Responsable_Tarefa_Rol matches one of the logged
            // person's roles, or whose Responsable_Tarefa_Persona equals that id.
            string rolQueryFrag = "1=1";
            string responsableFrag = "1=1";
            if (idErPersonaLogueada != -1)
            {
                // The '@RoleList' and @Erid inside this fragment are filled by the Replace chain
                // after the fragment itself is inserted, so that chain must replace @RoleClause
                // before @RoleList and @Erid.
                rolQueryFrag = @" dbo.algunoCoincide('@RoleList',act.xmldata.value('(//Responsable_Tarefa_Rol)[1]','varchar(10)')) > 0 or (act.xmldata.value('(//Responsable_Tarefa_Persona)[1]','varchar(10)') = @Erid)";
                responsableFrag = @" dbo.algunoCoincide('@RoleList',act.xmldata.value('(//Responsable_Tarefa_Rol)[1]','varchar(10)')) > 0 or (act.xmldata.value('(//Responsable_Tarefa_Persona)[1]','varchar(10)') = @Erid)";
            }


            var actFinClause = string.Join(",",
            new string[] {
                " Act.ActDateTo is null or ActDateTo ='0001-01-01T00:00:00'",
                });

            // The window runs from 2000 days back to 300 days ahead for most acts; acts of type
            // EvaluacionActID reach back to DateFromEvaluacion instead. EstadoTarefa,
            // currentUserId and Erid are bound here too, but their placeholders are replaced in
            // the SQL text before the query runs.
            var par = new
            {
                Mood = 25,
                EstadoTarefa = -1,
                DateFrom = DateTime.Now.AddDays(-(2000)).ToString("yyyy-MM-dd"),
                DateTo = DateTime.Now.AddDays(300).ToString("yyyy-MM-dd"),
                DateFromEvaluacion = "1900-01-01",
                ContactoActID = "20024",
                EvaluacionActID = "10628",
                currentUserId = 1500,
                Erid = 2,
            };

            // Replacement is plain text. LoggedPersonRoleIDs [3, 7] becomes '3,7' inside
            // dbo.algunoCoincide. @currentUserId and @Erid both become the looked-up id as a
            // literal, for example 42. @EstadoTarefa turns the XQuery test into [.=2]. The clause
            // fragments carry @RoleList and @Erid themselves, which is why they go in first.
            query = query.Replace("@ActFinClause", string.Join(",", new string[] { actFinClause }).ToString())
                            .Replace("@RoleClause", string.Join(",", new string[] { rolQueryFrag }).ToString())
                            .Replace("@ResponsableClause", string.Join(",", new string[] { responsableFrag }).ToString())
                            .Replace("@RoleList", string.Join(",", LoggedPersonRoleIDs).ToString())
                            .Replace("@currentUserId", string.Join(",", idErPersonaLogueada).ToString())
                            .Replace("@Erid", string.Join(",", idErPersonaLogueada).ToString())
                            .Replace("@EstadoTarefa", "2");

            // Runs the substituted batch with par supplying the date, mood and act type parameters
            // that were not replaced as text.
            return DapperIO.Query<TareaDTO>(
                                                    _connection,
                                                    query,
                                                    par,
                                                    _transaction,
                                                    true,
                                                    null,
                                                    null)
                                   .ToList()
                                   .ToList();
        }
        /// <summary>
        /// Checks for at least one pending task in a narrower window, 120 days back to 30 days
        /// ahead, and returns the number of rows read.
        /// </summary>
        public int ExistenTareasPendientes(string EntityId, int RoleId, List<int> LoggedPersonRoleIDs, bool allTask)
        {
            string sql;
            // Unlike GetTareasPendientes, patients may hold role 10 or 11, and a left join adds
            // client relations to role-30 entities. No ActRels exclusion or separate evaluation
            // window applies, and @ActFinClause keeps only open acts.
            sql = @"SELECT top 1 1
               FROM Act (NOLOCK)
               INNER JOIN Participation (NOLOCK) ON Participation.ActID = Act.ActID and Participation.ParticipationType=998 
               INNER JOIN (select c.EntityID,c.RoleID,c.EntRoleID,c.EntRoleID PatientERID,b.actid,d.names,d.surnames 
                               FROM participation b (NOLOCK) INNER JOIN entityRole c (NOLOCK) on b.entroleid=c.entroleID and c.RoleID in (10,11) 
                               left join person d (NOLOCK) on c.entityid=d.entityid ) f on f.actid=participation.actid   
                               left join (select p.SurNames + ', ' + p.Names as CaseManager,p.EntityID as CaseEntID,e.EntRoleID as CaseERID 
                                               from EntityRole e (NOLOCK) left join Person p (NOLOCK) on e.entityID=p.entityID) caseM on  
                                                   (Participation.EntRoleID=caseM.CaseERID and Participation.ParticipationType<>10 and 
                                                    Participation.ParticipationType<>0 and (@RoleClause))  
                               left join EntityRolRelation client (NOLOCK) on client.entityRolIDRelated=f.PatientERID and   
                                                                     Client.EntityRolID in 
                                                                     (select b.entroleID from Entityrole b where b.roleid=30 ) 
               LEFT JOIN (select p.SurNames + ', ' + p.Names as Responsable_Tarea_Nombre,p.EntityID as CaseEntID,e.EntRoleID as RespERID 
                                               from EntityRole e left join Person p on e.entityID=p.entityID ) responsable  on RespERID=act.xmldata.value('(//Responsable_Tarefa_Persona)[1]','varchar(10)')
               WHERE   (  
                         (act.actDateFrom>= @DateFrom and act.actDateFrom<= @DateTo  and (@ActFinClause))  and 
                          (
                            (Act.ActMood = @Mood and (@ResponsableClause) and act.xmldata.exist('//TareaVisiblePara[.=1]') > 0)
                         or (
                                Act.ActTypeId = @ContactoActID and (@ResponsableClause)
                                and act.xmldata.exist('//EstadoTarefaResponsable[.=@EstadoTarefa]') > 0
                             )
                          )
                       )
               ";

            const string roleIdQuery = "SELECT EntRoleID FROM ENTITYROLE WITH (NOLOCK) WHERE EntityId = @EntityId AND ROLEID = @RoleId;";

            var roleIdParams = new
            {
                EntityId,
                RoleId,
            };

            // FirstOrDefault takes the first id if the entity holds the role more than once, and
            // gives 0 if it holds none. 0 is then turned into -1, so that case runs with no person
            // filter.
            var idErPersonaLogueada = DapperIO.Query<int>(
                                                    _connection,
                                                    roleIdQuery,
                                                    roleIdParams,
                                                    _transaction,
                                                    true,
                                                    null,
                                                    null)
                                           .FirstOrDefault();

            if (idErPersonaLogueada == 0)
            {
                idErPersonaLogueada = -1;
            }

            // @RoleClause checks only the responsible role, while @ResponsableClause also accepts
            // the responsible person; both stay "1=1" for -1.
            string rolQueryFrag = "1=1";
            if (idErPersonaLogueada != -1)
            {
                rolQueryFrag = @" dbo.algunoCoincide('@RoleList',act.xmldata.value('(//Responsable_Tarefa_Rol)[1]','varchar(10)')) > 0";
            }

            string responsableFrag = "1=1";
            if (idErPersonaLogueada != -1)
            {
                responsableFrag = "dbo.algunoCoincide('@RoleList',act.xmldata.value('(//Responsable_Tarefa_Rol)[1]','varchar(10)')) > 0" +
                                  "\n                                  or  \n                            " +
                                  "(act.xmldata.value('(//Responsable_Tarefa_Persona)[1]','varchar(10)') = @Erid)";
            }


            var actFinClause = "Act.ActDateTo is null" +
                               " or " +
                               "ActDateTo ='0001-01-01T00:00:00'";

            // Here Erid is bound as a real parameter rather than pasted into the text, so the
            // fragment's @Erid reads this value.
            var par = new
            {
                Erid = idErPersonaLogueada,
                Mood = 25,
                EstadoTarefa = -1,
                DateFrom = DateTime.Now.AddDays(-(120)).ToString("yyyy-MM-dd"),
                DateTo = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd"),
                ContactoActID = "20024",
                Tarea = "2",
            };


            // @RoleClause and @ResponsableClause are inserted before @RoleList is replaced,
            // because both fragments contain '@RoleList'. @EstadoTarefa becomes 2 inside the
            // XQuery.
            sql = sql
                    .Replace("@ActFinClause", actFinClause)
                    .Replace("@RoleClause", rolQueryFrag);

            sql = sql
                    .Replace("@ResponsableClause", responsableFrag)
                    .Replace("@EstadoTarefa", "2");

            var roleList = string.Join(",", LoggedPersonRoleIDs);
            sql = sql.Replace("@RoleList", roleList);

            // Counts the rows read rather than their value; with SELECT TOP 1 1 this is 0 or 1.
            int entities = DapperIO.Query<int>(
                                            _connection,
                                            sql,
                                            par,
                                            _transaction,
                                            true,
                                            null,
                                            null)
                                   .Count();

            return entities;
        }

        /// <summary>
        /// Returns " TOP 1 " for true, padded with spaces so it fits between SELECT and the column
        /// list, and an empty string for false.
        /// </summary>
        private string GetQuantityFilter(bool topFilter)
        {
            if (topFilter == false)
            {
                return string.Empty;
            }

            return " TOP 1 ";
        }
    }
}

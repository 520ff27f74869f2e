/*
 * Writes tasks to Tasks and reads them back with their participants and latest state. Insert binds
 * the WebfeelTask properties by name and sets ID from OUTPUT INSERTED.ID. Query builds a WHERE
 * clause from whichever TasksQueryCriteria fields are set and runs one joined SELECT. It then
 * folds the flat rows into one WebfeelTask per ID, collecting participant and state rows into that
 * task's lists.
 */
using Zenmevo.Webfeel.Models.Tareas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class TasksIO : IO
    {
        public TasksIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction) {}

        public async Task<WebfeelTask> Insert(WebfeelTask webfeelTask)
        {
            if (webfeelTask == null)
            {
                throw new ArgumentNullException(nameof(webfeelTask));
            }

            string query = @"
INSERT INTO [dbo].[Tasks]
	([UID]
	,[Code]
	,[Description]
	,[Comments]
	,[Priority]
	,[RegisteredDateTime]
	,[ScheduledDate]
	,[DurationTicks]
	,[TaskData]
	,[OriginActID])
OUTPUT INSERTED.ID
VALUES
	(@UID
	,@Code
	,@Description
	,@Comments
	,@Priority
	,@RegisteredDateTime
	,@ScheduledDate
	,@DurationTicks
	,@SerializedTaskData
	,@OriginActID)
";
            // The TaskData column is filled from the SerializedTaskData property, so the object
            // must expose its data in serialized form.
            webfeelTask.ID = await DapperIO.QuerySingleAsync<int>(_connection, query, webfeelTask, _transaction).ConfigureAwait(false);

            return webfeelTask;
        }

        public async Task<IEnumerable<WebfeelTask>> Query(TasksQueryCriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException(nameof(criteria));
            }

            var clausulaWhere = GetClausulaWhere(criteria);

            // The TaskStates join keeps only the state with the highest ID for each task, so every
            // row carries the latest state. Both joins are inner, so a task with no participant or
            // no state is not returned. A task with n participants yields n rows.
            var query = @"
SELECT 
[Tasks].[ID]
,[Tasks].[UID]
,[Tasks].[Code]
,[Tasks].[Description]
,[Tasks].[Comments]
,[Tasks].[Priority]
,[Tasks].[RegisteredDateTime]
,[Tasks].[ScheduledDate]
,[Tasks].[DurationTicks]
,[Tasks].[TaskData]
,[Tasks].[OriginActID]

,[TaskParticipants].[ID]
,[TaskParticipants].[TaskID]
,[TaskParticipants].[ParticipantKind]
,[TaskParticipants].[ParticipantID]
,[TaskParticipants].[ParticipantUID]
,[TaskParticipants].[RoleID]
,[TaskParticipants].[FunctionID]
,[TaskParticipants].[Description]
,[TaskParticipants].[IsPerson]

,[TaskStates].[ID]
,[TaskStates].[TaskID]
,[TaskStates].[StatusDateTime]
,[TaskStates].[Status]
,[TaskStates].[ParticipantUID]

FROM Tasks

INNER JOIN TaskParticipants
	ON Tasks.ID = TaskParticipants.TaskID

INNER JOIN TaskStates 
	ON Tasks.ID = TaskStates.TaskID
	AND TaskStates.ID = (
		SELECT MAX (ID)
		FROM TaskStates WHERE TaskID = Tasks.ID
	)

" + clausulaWhere + @"
";

            // Keyed by task ID, so the repeated rows for one task collapse into a single object.
            var webfeelTasks = new Dictionary<int, WebfeelTask>();
            await DapperIO.QueryAsync<WebfeelTask, TaskParticipant, TaskState, WebfeelTask>(
                _connection,
                query,
                (wft, tp, ts) =>
                {
                    // On a task's first row, this instance is kept and given empty lists; later
                    // rows only add their participant and state to it. For example, 3 participants
                    // give 3 rows, so Participants gets 3 entries and States gets 3 copies of the
                    // latest state.
                    if (!webfeelTasks.TryGetValue(wft.ID, out WebfeelTask webfeelTask))
                    {
                        webfeelTask = wft;
                        webfeelTask.Participants = new List<TaskParticipant>();
                        webfeelTask.States = new List<TaskState>();
                        webfeelTasks.Add(webfeelTask.ID, webfeelTask);
                    }

                    if (tp != null)
                    {
                        ((List<TaskParticipant>)webfeelTask.Participants).Add(tp);
                    }

                    if (ts != null)
                    {
                        ((List<TaskState>)webfeelTask.States).Add(ts);
                    }
                    return webfeelTask;
                },
                criteria,
                _transaction,
                true,
                "ID,ID").ConfigureAwait(false);

            // Returns the grouped tasks, which is empty when no row matched.
            return webfeelTasks.Values.AsEnumerable();
        }

        /// <summary>
        /// Each criterion that is set adds one condition, and the conditions are joined with AND.
        /// With none set there is no WHERE, and every task that has participants and a state comes
        /// back.
        /// </summary>
        private static string GetClausulaWhere(TasksQueryCriteria criteria)
        {

            var listaClausulas = new List<string>();

            if (criteria.TaskID != null)
            {
                listaClausulas.Add("Tasks.ID = @TaskID");
            }
            if (criteria.TaskUID != null)
            {
                listaClausulas.Add("Tasks.UID = @TaskUID");
            }
            if (criteria.ParticipantUID != null || criteria.ParticipantKind != null || criteria.ParticipantRoleID != null)
            {
                // Participant criteria go into a subquery on TaskID, so the join still brings
                // every participant of a matching task, not only the ones that matched.
                listaClausulas.Add("Tasks.ID in (select [TaskID] from TaskParticipants where " + GetSubQueryParticipantes(criteria.ParticipantUID, criteria.ParticipantKind, criteria.ParticipantRoleID) + ")");
            }
            if (criteria.DateFrom != null)
            {
                // StatusDateTime here is the latest state's time, since the join keeps only that
                // state.
                listaClausulas.Add("[StatusDateTime] >= @DateFrom");
            }
            if (criteria.DateTo != null)
            {
                listaClausulas.Add("[StatusDateTime] <= @DateTo");
            }

            // The null-conditional Count() > 0 means a null or empty list adds nothing. IN
            // @LifeCycles without parentheses relies on Dapper expanding the list parameter.
            if (criteria.LifeCycles?.Count() > 0)
            {
                listaClausulas.Add("[Status] IN @LifeCycles");
            }

            return listaClausulas.Any() ? "WHERE " + string.Join(" AND ", listaClausulas) : "";
        }

        /// <summary>
        /// Only called when at least one argument is set, so the joined filter text is never empty.
        /// </summary>
        private static string GetSubQueryParticipantes(string participantUID, TaskParticipantKind? ParticipantKind, int? ParticipantRoleID)
        {
            var filters = new List<string>();
            if (participantUID != null)
            {
                filters.Add("[ParticipantUID] = @ParticipantUID");
            }
            if (ParticipantKind != null)
            {
                filters.Add("[ParticipantKind] = @ParticipantKind");
            }
            if (ParticipantRoleID != null)
            {
                filters.Add("[RoleID] = @ParticipantRoleID");
            }

            return string.Join(" AND ", filters);
        }


    }
}

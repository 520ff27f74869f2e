/*
 * Inserts one row into TaskStates and returns the same object with ID set from OUTPUT INSERTED.ID.
 */
using Zenmevo.Webfeel.Models.Tareas;
using System;
using System.Data;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class TaskStatesIO : IO
    {
        public TaskStatesIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction) {}

        /// <summary>
        /// A null argument throws first; otherwise taskState's properties bind by name to the query
        /// parameters.
        /// </summary>
        public async Task<TaskState> Insert(TaskState taskState)
        {
            if (taskState == null)
            {
                throw new ArgumentNullException(nameof(taskState));
            }

            string query = @"
INSERT INTO [dbo].[TaskStates]
	([TaskID]
	,[StatusDateTime]
	,[Status]
	,[ParticipantUID])
OUTPUT INSERTED.ID
VALUES
	(@TaskID
	,@StatusDateTime
	,@Status
	,@ParticipantUID)
";
           
            taskState.ID = await DapperIO.QuerySingleAsync<int>(_connection, query, taskState, _transaction).ConfigureAwait(false);

            return taskState;
        }
    }
}

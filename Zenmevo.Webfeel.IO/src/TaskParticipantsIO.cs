/*
 * Inserts one row into TaskParticipants and returns the same object with its ID set to the
 * identity the database generated.
 */
using Zenmevo.Webfeel.Models.Tareas;
using System;
using System.Data;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class TaskParticipantsIO : IO
    {
        public TaskParticipantsIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction) {}
        
        /// <summary>
        /// A null argument throws before any SQL runs. The object's properties bind by name to the
        /// @ parameters.
        /// </summary>
        public async Task<TaskParticipant> Insert(TaskParticipant taskParticipant)
        {
            if (taskParticipant == null)
            {
                throw new ArgumentNullException(nameof(taskParticipant));
            }

            string query = @"
INSERT INTO [dbo].[TaskParticipants]
	([TaskID]
	,[ParticipantKind]
	,[ParticipantID]
	,[ParticipantUID]
	,[RoleID]
	,[FunctionID]
	,[Description]
	,[IsPerson])
OUTPUT INSERTED.ID
VALUES
	(@TaskID
	,@ParticipantKind
	,@ParticipantID
	,@ParticipantUID
	,@RoleID
	,@FunctionID
	,@Description
	,@IsPerson)
";
         
            // OUTPUT INSERTED.ID returns the new key as one value, which is written back onto the
            // passed object.
            taskParticipant.ID = await DapperIO.QuerySingleAsync<int>(_connection, query, taskParticipant, _transaction).ConfigureAwait(false);

            return taskParticipant;
        }
    }
}

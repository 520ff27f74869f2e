/*
 * Persists tasks and their state history. Insert first uses Query to check that no Assigned task
 * already has the same UID. It then begins a transaction on the shared context and writes the
 * task, its current state and each participant before committing. NewState appends a state row,
 * either to the Assigned task found by UID or to whatever TaskID the state already carries. Each
 * method builds its IO objects at call time, so they use the transaction the context holds then.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.Tareas;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    public class TasksRepository : ServiceWithDbContext
    {

        public TasksRepository(DBContext dBContext) : base(dBContext)
        {
        }

        public async Task<WebfeelTask> Insert(WebfeelTask webfeelTask)
        {
            if (webfeelTask == null)
            {
                throw new ArgumentNullException(nameof(webfeelTask));
            }

            // Only a task whose current status is Assigned counts as a duplicate, so same-UID
            // tasks in other states do not block the insert. This check runs before the
            // transaction begins.
            if ((await Query(new TasksQueryCriteria { TaskUID = webfeelTask.UID }).ConfigureAwait(false)).Any(t => t.CurrentState.Status == TaskLifeCycle.Assigned))
            {
                throw new BusinessException("Duplicated task UID");
            }

            // From here the task, state and participant rows share one transaction. If any insert
            // throws, CommitTransaction is never reached.
            _dbContext.BeginTransaction();

            var tasksIO = new TasksIO(_dbContext.Connection, _dbContext.Transaction);

            await tasksIO.Insert(webfeelTask).ConfigureAwait(false);

            var taskStatesIO = new TaskStatesIO(_dbContext.Connection, _dbContext.Transaction);
            // The state and participant rows take webfeelTask.ID, read after the task insert,
            // which is why the task must be written first.
            webfeelTask.CurrentState.TaskID = webfeelTask.ID;
            await taskStatesIO.Insert(webfeelTask.CurrentState).ConfigureAwait(false);

            var taskParticipantsIO = new TaskParticipantsIO(_dbContext.Connection, _dbContext.Transaction);

            // A null Participants list throws here, while the transaction is still open.
            foreach (var item in webfeelTask.Participants)
            {
                item.TaskID = webfeelTask.ID;
                await taskParticipantsIO.Insert(item).ConfigureAwait(false);
            }

            _dbContext.CommitTransaction();

            return webfeelTask;
        }

        public async Task<TaskState> NewState(string TaskUID, TaskState newState)
        {
            if (newState == null)
            {
                throw new ArgumentNullException(nameof(newState));
            }

            WebfeelTask task;

            var tasksIO = new TasksIO(_dbContext.Connection, _dbContext.Transaction);

            // Picks the single task with this UID that is Assigned; SingleOrDefault throws on
            // more than one match, and with none, task is null and the next line throws.
            task = (await tasksIO.Query(new TasksQueryCriteria { TaskUID = TaskUID }).ConfigureAwait(false)).SingleOrDefault(t => t.CurrentState.Status == TaskLifeCycle.Assigned);

            newState.TaskID = task.ID;

            var taskStatesIO = new TaskStatesIO(_dbContext.Connection, _dbContext.Transaction);
            newState = await taskStatesIO.Insert(newState).ConfigureAwait(false);

            return newState;
        }

        /// <summary>
        /// This overload does no lookup and no null check. It relies on newState.TaskID already
        /// being set by the caller.
        /// </summary>
        public async Task<TaskState> NewState(TaskState newState)
        {
            var taskStatesIO = new TaskStatesIO(_dbContext.Connection, _dbContext.Transaction);
            newState = await taskStatesIO.Insert(newState).ConfigureAwait(false);

            return newState;
        }

        /// <summary>
        /// Also used by Insert for its duplicate check. It runs on the context's connection and
        /// transaction as they are at the time of the call.
        /// </summary>
        public async Task<IEnumerable<WebfeelTask>> Query(TasksQueryCriteria criteria)
        {
            return await new TasksIO(_dbContext.Connection, _dbContext.Transaction).Query(criteria).ConfigureAwait(false);
        }
    }
}

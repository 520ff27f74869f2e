/*
 * A task with scheduling, participants, state history, arbitrary data and related tasks. The
 * current state and the serialized data are computed from other properties.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models.Tareas
{
    public class WebfeelTask
    {
        public int ID { get; set; }
        public int TaskID { get; set; }
        public string UID { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Comments { get; set; }
        public TaskPriority? Priority { get; set; }
        public IEnumerable<TaskParticipant> Participants { get; set; }
        public DateTime RegisteredDateTime { get; set; }
        public DateTime? ScheduledDate { get; set; }
        public TimeSpan? Duration { get; set; }
        /// <summary>
        /// Duration expressed in ticks, so 600000000 ticks is 60 seconds. Setting null leaves
        /// Duration unchanged rather than clearing it.
        /// </summary>
        public long? DurationTicks { get => Duration?.Ticks; set { if(value.HasValue) Duration = new TimeSpan(value.Value); } }
        public IEnumerable<DateTime> ScheduledDates { get; set; }
        public TimeSpan? Interval { get; set; }
        public DateTime? IntervalEndDate { get; set; }
        public int? Repetitions { get; set; }
        public TaskState CurrentState
        {
            get
            {
                if (States == null)
                    return null;
                // The state with the highest ID counts as current, not the one with the latest
                // StatusDateTime. The result is null when States is null or empty.
                return States.OrderByDescending(s => s.ID).FirstOrDefault();
            }
        }
        public IEnumerable<TaskState> States { get; set; }
        public object TaskData { get; set; }
        /// <summary>
        /// Serialized again on every read; a null TaskData gives the text "null".
        /// </summary>
        public string SerializedTaskData => JsonConvert.SerializeObject(TaskData);
        public string OriginActID { get; set; }

        public IEnumerable<RelatedTask> RelatedTasks { get; set; }

        
    }
}

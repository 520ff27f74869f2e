/*
 * One lifecycle status of a task at a given time, with the participant involved.
 */
using System;

namespace Zenmevo.Webfeel.Models.Tareas
{
    public class TaskState
    {
        public int ID { get; set; }
        public int TaskID { get; set; }
        public DateTime StatusDateTime { get; set; }
        public TaskLifeCycle Status { get; set; }
        public TaskParticipant Participant { get; set; }
        /// <summary>
        /// Null when no participant is set.
        /// </summary>
        public string ParticipantUID => Participant?.ParticipantUID;
    }
}

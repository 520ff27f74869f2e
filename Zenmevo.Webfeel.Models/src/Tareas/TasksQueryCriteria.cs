/*
 * Groups optional filters for looking up tasks by ID, UID, participant, participant kind and role,
 * lifecycle states and a date range; every member can be left null.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Tareas
{
    public class TasksQueryCriteria
    {
        public int? TaskID { get; set; }
        public string TaskUID { get; set; }
        public string ParticipantUID { get; set; }
        public TaskParticipantKind? ParticipantKind { get; set; }
        public int? ParticipantRoleID { get; set; }
        public IEnumerable<TaskLifeCycle> LifeCycles { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}

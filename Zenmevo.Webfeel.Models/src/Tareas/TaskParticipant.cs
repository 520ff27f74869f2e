/*
 * Records one participant of a task by kind, numeric ID or UID, role, function and description,
 * with an optional person flag.
 */
namespace Zenmevo.Webfeel.Models.Tareas
{
    public class TaskParticipant
    {
        public int ID { get; set; }
        public int TaskID { get; set; }
        public TaskParticipantKind ParticipantKind { get; set; }
        public int? ParticipantID { get; set; }
        public string ParticipantUID { get; set; }
        public int? RoleID { get; set; }
        public int? FunctionID { get; set; }
        public string Description { get; set; }
        public bool? IsPerson { get; set; }
    }
}

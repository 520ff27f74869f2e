namespace Zenmevo.Webfeel.Models.Tareas
{
    /// <summary>
    /// Not a Flags enum; the values are single states and the gaps at 3 and 7 are unassigned.
    /// </summary>
    public enum TaskLifeCycle
    {
        /// <summary>
        /// La tarea ha sido creada por el/la usuario/a
        /// </summary>
        Planned = 0,
        /// <summary>
        /// La tarea ha sido solicitada por el usuario
        /// </summary>
        Available = 1,
        /// <summary>
        /// La tarea ha sido cancelada por el usuario
        /// </summary>
        Cancelled = 2,
        /// <summary>
        /// La tarea ha sido asignada
        /// </summary>
        Assigned = 3,
        /// <summary>
        /// La tarea ha sido abandonada por los participantes
        /// </summary>
        Abandoned = 4,
        /// <summary>
        /// La tarea está en desarrollo
        /// </summary>
        Underway = 5,
        /// <summary>
        /// La tarea ha sido interrumpida, pero puede ser reanudada por el usuario
        /// </summary>
        Suspended = 6,
        /// <summary>
        /// El/la usuario/a ha comunicado que la tarea ha concluido
        /// </summary>
        Completed = 8
    }

    /// <summary>
    /// Role a participant plays in a task; zero means the role is unknown.
    /// </summary>
    public enum TaskParticipantKind
    {
        Unknown = 0,
        Requester = 1,
        PlannedPerformer = 2,
        Performer = 3,
        Subject = 4        
    }

    /// <summary>
    /// A lower number means a higher priority, so ascending sort puts VeryHigh first. Zero is not a
    /// defined value.
    /// </summary>
    public enum TaskPriority
    {
        VeryHigh = 1,
        High = 2,
        Normal = 3,
        Low = 4,
        VeryLow = 5
    }

    
}

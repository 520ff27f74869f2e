namespace Zenmevo.Webfeel.Models.Turnos.Estadisticas
{
    /// <summary>
    /// The reason an appointment was rescheduled; the values are persisted, so the numbers must
    /// stay stable.
    /// </summary>
    public enum MotivoRepro
    {
        AGENDABLE = 0,
        PACIENTE = 1,
        FERIADO = 2,
        /// <summary>
        /// The agenda was rescheduled: the appointment still matches a scheme and falls in no break.
        /// </summary>
        AGENDA = 3
    }
}

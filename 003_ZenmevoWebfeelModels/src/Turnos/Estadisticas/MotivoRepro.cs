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
        FERIADO = 2
    }
}

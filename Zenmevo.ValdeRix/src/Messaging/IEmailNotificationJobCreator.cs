using System.Collections.Generic;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Messaging;

namespace Zenmevo.ValdeRix.Messaging
{
    /// <summary>
    /// Queues and cancels e-mail jobs tied to an appointment sequence ID.
    /// </summary>
    public interface IEmailNotificationJobCreator
    {
        /// <summary>
        /// Crea un trabajo de email en la cola
        /// </summary>
        Task<System.Guid> CreateJobAsync(
            long turnoSequenceId,
            int scheduleCode,
            int establishmentCode,
            System.DateTime turnoFecha,
            List<EmailBatchMessage> emails);

        /// <summary>
        /// Cancela trabajos pendientes para un turno
        /// </summary>
        Task CancelJobsForTurnoAsync(long turnoSequenceId, string reason = "Turno tomado");
    }
}

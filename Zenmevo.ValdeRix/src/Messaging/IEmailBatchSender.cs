using System.Collections.Generic;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Messaging;

namespace Zenmevo.ValdeRix.Messaging
{
    /// <summary>
    /// Sends notification e-mails in batches. The defaults are 100 per batch with at most 3
    /// concurrent queries.
    /// </summary>
    public interface IEmailBatchSender
    {
        /// <summary>
        /// Procesa una lista de emails en lote
        /// </summary>
        /// <param name="emails">Lista de emails a enviar</param>
        /// <param name="batchSize">Tamaño del lote (default: 100)</param>
        /// <param name="maxConcurrency">Máximo de consultas concurrentes (default: 3)</param>
        Task ProcesarLotesEmails(List<EmailBatchMessage> emails, int batchSize = 100, int maxConcurrency = 3);

        /// <summary>
        /// Procesa un email individual
        /// </summary>
        Task<bool> EnviarEmailIndividual(EmailBatchMessage email);
    }
}

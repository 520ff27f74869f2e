/*
 * Generic sender that pairs a message type with its config type and returns a Resultado from Send.
 */
using Zenmevo.Webfeel.Models.Messaging;

namespace Zenmevo.ValdeRix.Messaging
{
    public interface IMessageSender<T,T2> where T : IMessage where T2 : IMessageSenderConfig
    {
        Resultado Send(T message, T2 messageSenderConfig,string remitente);
    }
}

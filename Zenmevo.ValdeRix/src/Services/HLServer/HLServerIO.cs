/*
 * Sends an XML document to a SOAP transport service and parses the reply into an XDocument. Each
 * call builds its own binding, channel factory and channel from the address given at construction,
 * so no connection state is shared between calls. The binding uses transport security only when
 * the address starts with "https:". After a reply, the channel and the factory are closed; on any
 * failure they are aborted and the exception is rethrown.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zenmevo.HLServer.WebServiceTransportSoap;

namespace Zenmevo.ValdeRix.Services.HLServer
{
    /// <summary>
    /// SOAP client of the HLServer transport service at remoteAddress: sends an ECLAIM message and
    /// returns the message it answers.
    /// </summary>
    public class HLServerIO
    {
        private readonly string _remoteAddress;

        public HLServerIO(string remoteAddress)
        {
            _remoteAddress = remoteAddress;
        }

        /// <summary>
        /// With a serviceID the message goes to ProcessMessageByService, without one to
        /// ProcessMessage.
        /// </summary>
        public async Task<XDocument> SendRequest(XDocument xDoc, string serviceID)
        {
            var binding = new BasicHttpBinding(_remoteAddress.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                ? BasicHttpSecurityMode.Transport
                : BasicHttpSecurityMode.None);
            var factory = new ChannelFactory<WebServiceTransportSoap>(binding, new EndpointAddress(_remoteAddress));
            var channel = factory.CreateChannel();

            try
            {
                string respuesta;
                // A null, empty or whitespace-only serviceID takes the ProcessMessage path.
                if (string.IsNullOrWhiteSpace(serviceID))
                {
                    // The document travels as one unformatted string in the request field, not as
                    // nested XML.
                    var response = await channel.ProcessMessageAsync(new ProcessMessageRequest
                    {
                        Body = new ProcessMessageRequestBody { request = xDoc.ToString(SaveOptions.DisableFormatting) }
                    }).ConfigureAwait(false);
                    respuesta = response.Body.ProcessMessageResult;
                }
                else
                {
                    var response = await channel.ProcessMessageByServiceAsync(new ProcessMessageByServiceRequest
                    {
                        Body = new ProcessMessageByServiceRequestBody { request = xDoc.ToString(SaveOptions.DisableFormatting), serviceId = serviceID }
                    }).ConfigureAwait(false);
                    respuesta = response.Body.ProcessMessageByServiceResult;
                }

                ((IClientChannel)channel).Close();
                factory.Close();
                // A reply that is null or not well-formed XML throws here, reaches the catch and
                // is rethrown.
                return XDocument.Parse(respuesta);
            }
            catch
            {
                ((IClientChannel)channel).Abort();
                factory.Abort();
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }
    }
}

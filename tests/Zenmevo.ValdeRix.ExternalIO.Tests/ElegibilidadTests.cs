/*
 * Runs PacienteElegibilidadSGHIO.Elegibilidad against a local HttpListener that captures the SOAP
 * request and answers with an ECLAIM reply escaped inside the envelope. The test then checks the
 * service id that was sent and the fields read back.
 */
using System.Net;
using System.Security;
using System.Text;
using Zenmevo.ValdeRix.ExternalIO.IO;

namespace Zenmevo.ValdeRix.ExternalIO.Tests
{
    public class ElegibilidadTests
    {
        // The request goes to the EligibilityServiceURL endpoint (App.config) with the coverage's
        // service ID; the answer's authorization code, VAT condition and control ID come back.
        [Fact]
        public void Elegibilidad_sends_the_coverage_service_and_reads_the_answer()
        {
            using var listener = new HttpListener();
            // The port must be the one in the configured endpoint, or the call never reaches this
            // listener.
            listener.Prefixes.Add("http://127.0.0.1:50731/");
            listener.Start();
            string? pedido = null;
            var servidor = Task.Run(() =>
            {
                var ctx = listener.GetContext();
                pedido = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // The reply uses the urn:hl7-org:v2xml namespace and carries
                // CODIGO_ESTADO_AUTORIZACION B000, which the test expects to be read as
                // authorized.
                var eclaim = "<ECLAIM xmlns=\"urn:hl7-org:v2xml\"><PID><CONDICION_IVA>E</CONDICION_IVA></PID><ZAU><ID_CONTROL_FINANCIADOR>991</ID_CONTROL_FINANCIADOR><CODIGO_ESTADO_AUTORIZACION>B000</CODIGO_ESTADO_AUTORIZACION></ZAU></ECLAIM>";
                var sobre = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ProcessMessageByServiceResponse xmlns=\"http://zenmevo.com.ar/webservices/\"><ProcessMessageByServiceResult>"
                    + SecurityElement.Escape(eclaim) + "</ProcessMessageByServiceResult></ProcessMessageByServiceResponse></soap:Body></soap:Envelope>";
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(sobre));
                ctx.Response.Close();
            });

            var respuesta = PacienteElegibilidadSGHIO.Elegibilidad(2072176, "123456", "30-11111111-1", null);
            // Elegibilidad blocks until it has the reply; waiting on the server also ensures
            // pedido has been set before it is checked.
            servidor.Wait();

            // The request body must carry the service id configured for this coverage.
            Assert.Contains("<serviceId>d85241f8-28b6-4257-8a68-79336ce246ab</serviceId>", pedido);
            Assert.True(respuesta.IsAuth);
            Assert.Equal(("E", "991"), (respuesta.CondIva, respuesta.IdControlFinanciador));
        }
    }
}

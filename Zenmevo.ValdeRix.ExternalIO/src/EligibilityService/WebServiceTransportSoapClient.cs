namespace Zenmevo.ValdeRix.ExternalIO.EligibilityService
{
    using Zenmevo.HLServer.WebServiceTransportSoap;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class WebServiceTransportSoapClient : System.ServiceModel.ClientBase<WebServiceTransportSoap>, WebServiceTransportSoap
    {

        public WebServiceTransportSoapClient()
        {
        }

        public WebServiceTransportSoapClient(string endpointConfigurationName) :
                base(endpointConfigurationName)
        {
        }

        public WebServiceTransportSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public WebServiceTransportSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public WebServiceTransportSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ProcessMessageResponse WebServiceTransportSoap.ProcessMessage(ProcessMessageRequest request)
        {
            return base.Channel.ProcessMessage(request);
        }

        public string ProcessMessage(string request)
        {
            ProcessMessageRequest inValue = new ProcessMessageRequest();
            inValue.Body = new ProcessMessageRequestBody();
            inValue.Body.request = request;
            ProcessMessageResponse retVal = ((WebServiceTransportSoap)(this)).ProcessMessage(inValue);
            return retVal.Body.ProcessMessageResult;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ProcessMessageResponse> WebServiceTransportSoap.ProcessMessageAsync(ProcessMessageRequest request)
        {
            return base.Channel.ProcessMessageAsync(request);
        }

        public System.Threading.Tasks.Task<ProcessMessageResponse> ProcessMessageAsync(string request)
        {
            ProcessMessageRequest inValue = new ProcessMessageRequest();
            inValue.Body = new ProcessMessageRequestBody();
            inValue.Body.request = request;
            return ((WebServiceTransportSoap)(this)).ProcessMessageAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ProcessMessageByServiceResponse WebServiceTransportSoap.ProcessMessageByService(ProcessMessageByServiceRequest request)
        {
            return base.Channel.ProcessMessageByService(request);
        }

        public string ProcessMessageByService(string request, string serviceId)
        {
            ProcessMessageByServiceRequest inValue = new ProcessMessageByServiceRequest();
            inValue.Body = new ProcessMessageByServiceRequestBody();
            inValue.Body.request = request;
            inValue.Body.serviceId = serviceId;
            ProcessMessageByServiceResponse retVal = ((WebServiceTransportSoap)(this)).ProcessMessageByService(inValue);
            return retVal.Body.ProcessMessageByServiceResult;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ProcessMessageByServiceResponse> WebServiceTransportSoap.ProcessMessageByServiceAsync(ProcessMessageByServiceRequest request)
        {
            return base.Channel.ProcessMessageByServiceAsync(request);
        }

        public System.Threading.Tasks.Task<ProcessMessageByServiceResponse> ProcessMessageByServiceAsync(string request, string serviceId)
        {
            ProcessMessageByServiceRequest inValue = new ProcessMessageByServiceRequest();
            inValue.Body = new ProcessMessageByServiceRequestBody();
            inValue.Body.request = request;
            inValue.Body.serviceId = serviceId;
            return ((WebServiceTransportSoap)(this)).ProcessMessageByServiceAsync(inValue);
        }
    }
}

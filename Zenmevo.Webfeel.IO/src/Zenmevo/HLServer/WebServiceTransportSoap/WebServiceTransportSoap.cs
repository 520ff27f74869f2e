namespace Zenmevo.HLServer.WebServiceTransportSoap
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://zenmevo.com.ar/webservices/", ConfigurationName = "Zenmevo.HLServer.WebServiceTransportSoap.WebServiceTransportSoap")]
    public interface WebServiceTransportSoap
    {
        [System.ServiceModel.OperationContractAttribute(Action = "http://zenmevo.com.ar/webservices/ProcessMessage", ReplyAction = "*")]
        Zenmevo.HLServer.WebServiceTransportSoap.ProcessMessageResponse ProcessMessage(Zenmevo.HLServer.WebServiceTransportSoap.ProcessMessageRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://zenmevo.com.ar/webservices/ProcessMessage", ReplyAction = "*")]
        System.Threading.Tasks.Task<Zenmevo.HLServer.WebServiceTransportSoap.ProcessMessageResponse> ProcessMessageAsync(Zenmevo.HLServer.WebServiceTransportSoap.ProcessMessageRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://zenmevo.com.ar/webservices/ProcessMessageByService", ReplyAction = "*")]
        Zenmevo.HLServer.WebServiceTransportSoap.ProcessMessageByServiceResponse ProcessMessageByService(Zenmevo.HLServer.WebServiceTransportSoap.ProcessMessageByServiceRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://zenmevo.com.ar/webservices/ProcessMessageByService", ReplyAction = "*")]
        System.Threading.Tasks.Task<Zenmevo.HLServer.WebServiceTransportSoap.ProcessMessageByServiceResponse> ProcessMessageByServiceAsync(Zenmevo.HLServer.WebServiceTransportSoap.ProcessMessageByServiceRequest request);
    }
}

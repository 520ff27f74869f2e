namespace Zenmevo.ValdeRix.ExternalIO.EligibilityService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://services.example/webservices/", ConfigurationName="EligibilityService.WebServiceTransportSoap")]
    public interface WebServiceTransportSoap {
        
        // CODEGEN: Generating message contract since the operation ProcessMessage is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/webservices/ProcessMessage", ReplyAction="*")]
        Zenmevo.ValdeRix.ExternalIO.EligibilityService.ProcessMessageResponse ProcessMessage(Zenmevo.ValdeRix.ExternalIO.EligibilityService.ProcessMessageRequest request);
        
        // CODEGEN: Generating message contract since the operation ProcessMessage is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/webservices/ProcessMessage", ReplyAction="*")]
        System.Threading.Tasks.Task<Zenmevo.ValdeRix.ExternalIO.EligibilityService.ProcessMessageResponse> ProcessMessageAsync(Zenmevo.ValdeRix.ExternalIO.EligibilityService.ProcessMessageRequest request);
        
        // CODEGEN: Generating message contract since the operation ProcessMessageByService is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/webservices/ProcessMessageByService", ReplyAction="*")]
        Zenmevo.ValdeRix.ExternalIO.EligibilityService.ProcessMessageByServiceResponse ProcessMessageByService(Zenmevo.ValdeRix.ExternalIO.EligibilityService.ProcessMessageByServiceRequest request);
        
        // CODEGEN: Generating message contract since the operation ProcessMessageByService is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/webservices/ProcessMessageByService", ReplyAction="*")]
        System.Threading.Tasks.Task<Zenmevo.ValdeRix.ExternalIO.EligibilityService.ProcessMessageByServiceResponse> ProcessMessageByServiceAsync(Zenmevo.ValdeRix.ExternalIO.EligibilityService.ProcessMessageByServiceRequest request);
    }
}

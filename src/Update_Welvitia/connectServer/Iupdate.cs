namespace Update_Welvitia.connectServer {
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://update.vendor.example", ConfigurationName="connectServer.Iupdate")]
    public interface Iupdate {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://update.vendor.example/Iupdate/NextProcessStart", ReplyAction="http://update.vendor.example/Iupdate/NextProcessStartResponse")]
        System.DateTime NextProcessStart();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://update.vendor.example/Iupdate/NextProcessStart", ReplyAction="http://update.vendor.example/Iupdate/NextProcessStartResponse")]
        System.Threading.Tasks.Task<System.DateTime> NextProcessStartAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://update.vendor.example/Iupdate/LastVersionClient", ReplyAction="http://update.vendor.example/Iupdate/LastVersionClientResponse")]
        string LastVersionClient(string terminalVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://update.vendor.example/Iupdate/LastVersionClient", ReplyAction="http://update.vendor.example/Iupdate/LastVersionClientResponse")]
        System.Threading.Tasks.Task<string> LastVersionClientAsync(string terminalVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://update.vendor.example/Iupdate/LastVersionCDP", ReplyAction="http://update.vendor.example/Iupdate/LastVersionCDPResponse")]
        string LastVersionCDP(string terminalVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://update.vendor.example/Iupdate/LastVersionCDP", ReplyAction="http://update.vendor.example/Iupdate/LastVersionCDPResponse")]
        System.Threading.Tasks.Task<string> LastVersionCDPAsync(string terminalVersion);
    }
}

namespace Update_Welvitia.connectServer {
    using System;
    using System.CodeDom.Compiler;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class IupdateClient : System.ServiceModel.ClientBase<Iupdate>, Iupdate {
        
        public IupdateClient() {
        }
        
        public IupdateClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public IupdateClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public IupdateClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public IupdateClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.DateTime NextProcessStart() {
            return base.Channel.NextProcessStart();
        }
        
        public System.Threading.Tasks.Task<System.DateTime> NextProcessStartAsync() {
            return base.Channel.NextProcessStartAsync();
        }
        
        public string LastVersionClient(string terminalVersion) {
            return base.Channel.LastVersionClient(terminalVersion);
        }
        
        public System.Threading.Tasks.Task<string> LastVersionClientAsync(string terminalVersion) {
            return base.Channel.LastVersionClientAsync(terminalVersion);
        }
        
        public string LastVersionCDP(string terminalVersion) {
            return base.Channel.LastVersionCDP(terminalVersion);
        }
        
        public System.Threading.Tasks.Task<string> LastVersionCDPAsync(string terminalVersion) {
            return base.Channel.LastVersionCDPAsync(terminalVersion);
        }
    }
}

/*
 * A SOAP client for one service operation, DataExchange, which sends one string and returns one
 * string. DataExchange blocks on Invoke, while DataExchangeAsync goes through InvokeAsync and
 * hands the outcome to DataExchangeCompleted subscribers as a DataExchangeCompletedEventArgs. The
 * Url and UseDefaultCredentials overrides share a flag so that default credentials switched on
 * automatically for a localhost service are switched off again when the URL moves elsewhere, while
 * a caller's explicit choice is kept.
 */
namespace TordeVan {
    
    
    /// <remarks/>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.832")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="TordeVanSoap", Namespace="http://peltalords.obnolor.com/")]
    public partial class TordeVan : global::System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Created on the first asynchronous call and reused for every later one.
        /// </summary>
        private System.Threading.SendOrPostCallback DataExchangeOperationCompleted;
        
        /// <summary>
        /// False only when default credentials were switched on automatically for a local URL;
        /// setting UseDefaultCredentials or building the client with a non-local URL makes it true.
        /// </summary>
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public TordeVan(string webServiceUrl) {
            // An empty string is rejected here too, with ArgumentNullException rather than
            // ArgumentException.
            if ((string.IsNullOrEmpty(webServiceUrl))) {
                throw new global::System.ArgumentNullException("webServiceUrl");
            }
            // The base URL is still unset at this point, so the Url setter's reset check cannot
            // fire and the value is simply stored.
            this.Url = webServiceUrl;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                // The reset needs all three conditions: the old URL was local, nobody chose the
                // credentials explicitly, and the new URL is not local. Moving from localhost:8080
                // to a remote host therefore clears the credentials, while an explicit true
                // survives the move.
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event DataExchangeCompletedEventHandler DataExchangeCompleted;
        
        /// <remarks/>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://obnolor.com/DataExchange", RequestNamespace="http://obnolor.com/", ResponseNamespace="http://obnolor.com/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: global::System.Xml.Serialization.XmlElementAttribute("result", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string DataExchange(string data) {
            // Invoke returns the response parts in order, and the wrapped response holds only the
            // result element, so index 0 is the returned string.
            object[] results = this.Invoke("DataExchange", new object[] {
                        data});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void DataExchangeAsync(string data) {
            this.DataExchangeAsync(data, null);
        }
        
        /// <remarks/>
        public void DataExchangeAsync(string data, object userState) {
            if ((this.DataExchangeOperationCompleted == null)) {
                this.DataExchangeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnDataExchangeOperationCompleted);
            }
            this.InvokeAsync("DataExchange", new object[] {
                        data}, this.DataExchangeOperationCompleted, userState);
        }
        
        private void OnDataExchangeOperationCompleted(object arg) {
            // With no subscriber the results of an asynchronous call are dropped.
            if ((this.DataExchangeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.DataExchangeCompleted(this, new DataExchangeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            // Both tests are needed: localhost:80 gives false because the port is below 1024, and
            // the host match ignores case, so LOCALHOST:8080 gives true.
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", global::System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.832")]
    public delegate void DataExchangeCompletedEventHandler(object sender, DataExchangeCompletedEventArgs e);
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.832")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class DataExchangeCompletedEventArgs : global::System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal DataExchangeCompletedEventArgs(object[] results, global::System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                // Throws if the call failed or was cancelled, so results is read only after a
                // successful call.
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
}

/*
 * Wraps a set of remote SOAP operations so migration code can call each one either synchronously
 * or through the event-based asynchronous pattern. Each synchronous method packs its arguments
 * into an object array in declared order and hands it, with the operation name, to the inherited
 * Invoke. Invoke serializes a document-literal request, sends it, and returns the response values
 * as an array whose first slot is the returned string. Each asynchronous starter passes the same
 * array to InvokeAsync, together with a per-operation SendOrPostCallback and an optional caller
 * token. The callback is created on first use and cached in a field. When the call ends, the
 * matching private handler unwraps the InvokeCompletedEventArgs and raises the operation's public
 * Completed event with a typed arguments object.
 */
namespace Brabefen.SharePoint.Adapters.QUARALIA.MLSPExtensionsWebServiceRef {
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.18408")]
    [global::System.Xml.Serialization.XmlIncludeAttribute(typeof(AdapterOptions))]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="MLSPExtensionsWebServiceSoap", Namespace="http://www.brabefen.net/")]
    public partial class MLSPExtensionsWebService : global::System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// Runs when an asynchronous GetLanguagesAndWebTemplates call finishes. The argument is the
        /// InvokeCompletedEventArgs that InvokeAsync builds, so the cast holds only for callbacks
        /// wired through InvokeAsync. If no handler is subscribed, the outcome is not surfaced
        /// anywhere, including any Error.
        /// </summary>
        private void OnGetLanguagesAndWebTemplatesOperationCompleted(object arg) {
            if ((this.GetLanguagesAndWebTemplatesCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Results, Error, Cancelled and UserState pass through unchanged, so the typed
                // arguments can expose the response array and the token the caller supplied when
                // starting the call.
                this.GetLanguagesAndWebTemplatesCompletedEvent(this, new GetLanguagesAndWebTemplatesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// The attribute fixes the SOAPAction value and the request and response namespaces.
        /// Wrapped style puts one element named after the operation in the body, with one child per
        /// parameter. Literal use means no SOAP encoding attributes are written. Changing any of
        /// these strings changes what the server receives.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/GetSiteQuotaTemplates", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetSiteQuotaTemplates() {
            // An empty array is sent because the operation takes no arguments. Invoke looks up
            // this method's metadata by the name string, so the name must match a method of this
            // class that carries the attribute above. A SOAP fault from the server surfaces here
            // as a SoapException, not as a return value.
            object[] results = this.Invoke("GetSiteQuotaTemplates", new object[0]);
            // Slot 0 is the only response value for this operation. The cast expects a string or
            // null, and the method hands it to the caller without parsing it.
            return ((string)(results[0]));
        }
        
        /// <summary>
        /// Shortcut overload that starts the call with a null token. The completed event then
        /// carries a null UserState, so a caller with several calls in flight cannot tell them
        /// apart this way.
        /// </summary>
        public void GetSiteQuotaTemplatesAsync() {
            this.GetSiteQuotaTemplatesAsync(null);
        }
        
        public void GetSiteQuotaTemplatesAsync(object userState) {
            // The delegate is built on the first asynchronous call and kept in a field. Every
            // later call of this operation reuses that instance instead of allocating a new one.
            if ((this.GetSiteQuotaTemplatesOperationCompleted == null)) {
                this.GetSiteQuotaTemplatesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetSiteQuotaTemplatesOperationCompleted);
            }
            // InvokeAsync returns at once, and the result arrives later through the cached
            // callback. The library posts that callback to the synchronization context captured
            // when the call started, so a call begun on a UI thread raises its Completed event on
            // that thread.
            this.InvokeAsync("GetSiteQuotaTemplates", new object[0], this.GetSiteQuotaTemplatesOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion path for GetSiteQuotaTemplatesAsync. It raises GetSiteQuotaTemplatesCompleted
        /// only when a handler is attached, so unobserved failures leave no trace.
        /// </summary>
        private void OnGetSiteQuotaTemplatesOperationCompleted(object arg) {
            if ((this.GetSiteQuotaTemplatesCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetSiteQuotaTemplatesCompletedEvent(this, new GetSiteQuotaTemplatesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Same wrapped literal binding as the other operations. Only the action name and the
        /// operation element differ, and both must match what the server publishes for
        /// AddSiteCollection.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/AddSiteCollection", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AddSiteCollection(string sWebApp, string sSiteCollectionXML, AddSiteCollectionOptions AddSiteCollOptions) {
            // Invoke pairs array slots with this method's declared parameters by position and uses
            // the parameter names as element names. For example, AddSiteCollection("w", "<x/>", o)
            // produces an AddSiteCollection element whose children are sWebApp="w",
            // sSiteCollectionXML holding the escaped text, and AddSiteCollOptions serialized from
            // o, in that order.
            object[] results = this.Invoke("AddSiteCollection", new object[] {
                        sWebApp,
                        sSiteCollectionXML,
                        AddSiteCollOptions});
            // The server's reply is returned as is. Nothing here checks it for success, so
            // interpreting the string is left to the caller.
            return ((string)(results[0]));
        }
        
        /// <summary>
        /// Delegates to the four-argument overload with a null token.
        /// </summary>
        public void AddSiteCollectionAsync(string sWebApp, string sSiteCollectionXML, AddSiteCollectionOptions AddSiteCollOptions) {
            this.AddSiteCollectionAsync(sWebApp, sSiteCollectionXML, AddSiteCollOptions, null);
        }
        
        public void AddSiteCollectionAsync(string sWebApp, string sSiteCollectionXML, AddSiteCollectionOptions AddSiteCollOptions, object userState) {
            // The callback field for this operation is filled lazily, the same way as for every
            // other operation.
            if ((this.AddSiteCollectionOperationCompleted == null)) {
                this.AddSiteCollectionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddSiteCollectionOperationCompleted);
            }
            // The array layout must stay identical to the synchronous call, because both paths are
            // serialized against the metadata found under the name AddSiteCollection.
            this.InvokeAsync("AddSiteCollection", new object[] {
                        sWebApp,
                        sSiteCollectionXML,
                        AddSiteCollOptions}, this.AddSiteCollectionOperationCompleted, userState);
        }
        
        /// <summary>
        /// Turns the generic completion data into AddSiteCollectionCompletedEventArgs. Callers read
        /// the returned string or the Error from those arguments.
        /// </summary>
        private void OnAddSiteCollectionOperationCompleted(object arg) {
            if ((this.AddSiteCollectionCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddSiteCollectionCompletedEvent(this, new AddSiteCollectionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// The binding for UpdateSiteCollectionSettings uses the same namespace for request and
        /// response as every other operation here.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/UpdateSiteCollectionSettings", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string UpdateSiteCollectionSettings(string sUpdateXml, UpdateSiteCollectionOptions updateSiteCollectionOptions) {
            // sUpdateXml travels as the text content of its element. Any markup it contains is
            // escaped on the wire and reaches the server as one string, not as nested elements.
            // The options object follows as a serialized child element.
            object[] results = this.Invoke("UpdateSiteCollectionSettings", new object[] {
                        sUpdateXml,
                        updateSiteCollectionOptions});
            // The response string is returned without interpretation.
            return ((string)(results[0]));
        }
        
        public void UpdateSiteCollectionSettingsAsync(string sUpdateXml, UpdateSiteCollectionOptions updateSiteCollectionOptions) {
            // Shortcut that passes a null token.
            this.UpdateSiteCollectionSettingsAsync(sUpdateXml, updateSiteCollectionOptions, null);
        }
        
        public void UpdateSiteCollectionSettingsAsync(string sUpdateXml, UpdateSiteCollectionOptions updateSiteCollectionOptions, object userState) {
            // The delegate is created once and kept in a field.
            if ((this.UpdateSiteCollectionSettingsOperationCompleted == null)) {
                this.UpdateSiteCollectionSettingsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnUpdateSiteCollectionSettingsOperationCompleted);
            }
            // Arguments go in the same order as in the synchronous method: update XML first, then
            // options.
            this.InvokeAsync("UpdateSiteCollectionSettings", new object[] {
                        sUpdateXml,
                        updateSiteCollectionOptions}, this.UpdateSiteCollectionSettingsOperationCompleted, userState);
        }
        
        /// <summary>
        /// Raises UpdateSiteCollectionSettingsCompleted only when a handler is attached. Error and
        /// Cancelled reach the handler through the typed arguments.
        /// </summary>
        private void OnUpdateSiteCollectionSettingsOperationCompleted(object arg) {
            if ((this.UpdateSiteCollectionSettingsCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.UpdateSiteCollectionSettingsCompletedEvent(this, new UpdateSiteCollectionSettingsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for DeleteSiteCollection. The action string and the operation element name must
        /// agree with the server.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/DeleteSiteCollection", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string DeleteSiteCollection(string sSiteURL, string sWebApp) {
            // Here the site URL comes before the web application, the reverse of
            // AddSiteCollection, where the web application is first. Swapping the two values still
            // compiles because both are strings, but each would then be sent under the other's
            // element name.
            object[] results = this.Invoke("DeleteSiteCollection", new object[] {
                        sSiteURL,
                        sWebApp});
            // Slot 0 is the server's reply to the delete request.
            return ((string)(results[0]));
        }
        
        public void DeleteSiteCollectionAsync(string sSiteURL, string sWebApp) {
            // Starts the delete with a null token.
            this.DeleteSiteCollectionAsync(sSiteURL, sWebApp, null);
        }
        
        public void DeleteSiteCollectionAsync(string sSiteURL, string sWebApp, object userState) {
            // Lazy creation of the shared completion delegate for this operation.
            if ((this.DeleteSiteCollectionOperationCompleted == null)) {
                this.DeleteSiteCollectionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnDeleteSiteCollectionOperationCompleted);
            }
            // Same two-slot array as the synchronous form, with sSiteURL first.
            this.InvokeAsync("DeleteSiteCollection", new object[] {
                        sSiteURL,
                        sWebApp}, this.DeleteSiteCollectionOperationCompleted, userState);
        }
        
        /// <summary>
        /// Hands the delete outcome to DeleteSiteCollectionCompleted subscribers. With none
        /// attached, the outcome is not surfaced.
        /// </summary>
        private void OnDeleteSiteCollectionOperationCompleted(object arg) {
            if ((this.DeleteSiteCollectionCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.DeleteSiteCollectionCompletedEvent(this, new DeleteSiteCollectionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// The base64Binary data type on docTemplate makes the serializer write the byte array as
        /// base64 text inside its element. Three bytes become four characters, so the request grows
        /// by about a third of the template size.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/AddDocumentTemplatetoContentType", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AddDocumentTemplatetoContentType([global::System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] docTemplate, string cTypeXml, string url) {
            // The template bytes, the content type XML string and the URL go in that order as
            // three sibling elements under AddDocumentTemplatetoContentType. The whole template
            // travels in one request body.
            object[] results = this.Invoke("AddDocumentTemplatetoContentType", new object[] {
                        docTemplate,
                        cTypeXml,
                        url});
            // Returns the server's reply string for the template attachment.
            return ((string)(results[0]));
        }
        
        public void AddDocumentTemplatetoContentTypeAsync(byte[] docTemplate, string cTypeXml, string url) {
            // Shortcut with a null token.
            this.AddDocumentTemplatetoContentTypeAsync(docTemplate, cTypeXml, url, null);
        }
        
        /// <summary>
        /// This overload declares no base64 attribute of its own. Serialization still follows the
        /// attribute on the synchronous method, because InvokeAsync uses the metadata it finds
        /// under the operation name.
        /// </summary>
        public void AddDocumentTemplatetoContentTypeAsync(byte[] docTemplate, string cTypeXml, string url, object userState) {
            // The delegate is built on first use and reused afterwards.
            if ((this.AddDocumentTemplatetoContentTypeOperationCompleted == null)) {
                this.AddDocumentTemplatetoContentTypeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddDocumentTemplatetoContentTypeOperationCompleted);
            }
            this.InvokeAsync("AddDocumentTemplatetoContentType", new object[] {
                        docTemplate,
                        cTypeXml,
                        url}, this.AddDocumentTemplatetoContentTypeOperationCompleted, userState);
        }
        
        /// <summary>
        /// Raises AddDocumentTemplatetoContentTypeCompleted with the response array, error,
        /// cancellation flag and token.
        /// </summary>
        private void OnAddDocumentTemplatetoContentTypeOperationCompleted(object arg) {
            if ((this.AddDocumentTemplatetoContentTypeCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddDocumentTemplatetoContentTypeCompletedEvent(this, new AddDocumentTemplatetoContentTypeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for UpdateWebNavigationStructure, which takes a single string argument.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/UpdateWebNavigationStructure", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string UpdateWebNavigationStructure(string sUpdateXml) {
            // A one-slot array. sUpdateXml is sent as escaped text inside an element of that name.
            object[] results = this.Invoke("UpdateWebNavigationStructure", new object[] {
                        sUpdateXml});
            // The reply string is passed back unchanged.
            return ((string)(results[0]));
        }
        
        public void UpdateWebNavigationStructureAsync(string sUpdateXml) {
            // Starts the navigation update with a null token.
            this.UpdateWebNavigationStructureAsync(sUpdateXml, null);
        }
        
        public void UpdateWebNavigationStructureAsync(string sUpdateXml, object userState) {
            // Lazy, one-time creation of the completion delegate.
            if ((this.UpdateWebNavigationStructureOperationCompleted == null)) {
                this.UpdateWebNavigationStructureOperationCompleted = new System.Threading.SendOrPostCallback(this.OnUpdateWebNavigationStructureOperationCompleted);
            }
            // Same single argument as the synchronous form.
            this.InvokeAsync("UpdateWebNavigationStructure", new object[] {
                        sUpdateXml}, this.UpdateWebNavigationStructureOperationCompleted, userState);
        }
        
        /// <summary>
        /// Dispatches to UpdateWebNavigationStructureCompleted subscribers, if any.
        /// </summary>
        private void OnUpdateWebNavigationStructureOperationCompleted(object arg) {
            if ((this.UpdateWebNavigationStructureCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.UpdateWebNavigationStructureCompletedEvent(this, new UpdateWebNavigationStructureCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for SetDocumentParsing, the only operation whose sole argument is a flag.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/SetDocumentParsing", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string SetDocumentParsing(bool bParserEnabled) {
            // The bool is serialized as xsd:boolean, so SetDocumentParsing(true) sends a
            // bParserEnabled element with the text true. No site, URL or other target goes with
            // the flag.
            object[] results = this.Invoke("SetDocumentParsing", new object[] {
                        bParserEnabled});
            // Returns the server's reply for the parser setting.
            return ((string)(results[0]));
        }
        
        public void SetDocumentParsingAsync(bool bParserEnabled) {
            // Shortcut with a null token.
            this.SetDocumentParsingAsync(bParserEnabled, null);
        }
        
        public void SetDocumentParsingAsync(bool bParserEnabled, object userState) {
            // The delegate is created once per client instance.
            if ((this.SetDocumentParsingOperationCompleted == null)) {
                this.SetDocumentParsingOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSetDocumentParsingOperationCompleted);
            }
            // The boxed bool goes in the array exactly as in the synchronous call.
            this.InvokeAsync("SetDocumentParsing", new object[] {
                        bParserEnabled}, this.SetDocumentParsingOperationCompleted, userState);
        }
        
        /// <summary>
        /// Raises SetDocumentParsingCompleted when a handler is attached.
        /// </summary>
        private void OnSetDocumentParsingOperationCompleted(object arg) {
            if ((this.SetDocumentParsingCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SetDocumentParsingCompletedEvent(this, new SetDocumentParsingCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for ModifyWebNavigationSettings.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/ModifyWebNavigationSettings", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ModifyWebNavigationSettings(string sWebXML, ModifyNavigationOptions ModNavOptions) {
            // Web XML first, then the options object. Element names follow the parameter names
            // sWebXML and ModNavOptions as written, so renaming either parameter changes the
            // request the server sees.
            object[] results = this.Invoke("ModifyWebNavigationSettings", new object[] {
                        sWebXML,
                        ModNavOptions});
            // Slot 0 holds the reply string.
            return ((string)(results[0]));
        }
        
        public void ModifyWebNavigationSettingsAsync(string sWebXML, ModifyNavigationOptions ModNavOptions) {
            // Delegates with a null token.
            this.ModifyWebNavigationSettingsAsync(sWebXML, ModNavOptions, null);
        }
        
        public void ModifyWebNavigationSettingsAsync(string sWebXML, ModifyNavigationOptions ModNavOptions, object userState) {
            // The cached callback is filled on the first asynchronous use.
            if ((this.ModifyWebNavigationSettingsOperationCompleted == null)) {
                this.ModifyWebNavigationSettingsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnModifyWebNavigationSettingsOperationCompleted);
            }
            // Array order matches the synchronous method.
            this.InvokeAsync("ModifyWebNavigationSettings", new object[] {
                        sWebXML,
                        ModNavOptions}, this.ModifyWebNavigationSettingsOperationCompleted, userState);
        }
        
        /// <summary>
        /// Forwards the completion of ModifyWebNavigationSettings to its event subscribers.
        /// </summary>
        private void OnModifyWebNavigationSettingsOperationCompleted(object arg) {
            if ((this.ModifyWebNavigationSettingsCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ModifyWebNavigationSettingsCompletedEvent(this, new ModifyWebNavigationSettingsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for GetUserProfiles, the only operation here with an out parameter.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/GetUserProfiles", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetUserProfiles(string sSiteURL, string sLoginName, out string sErrors) {
            // sErrors is out, so it is left out of the request, and only the site URL and login
            // name are sent.
            object[] results = this.Invoke("GetUserProfiles", new object[] {
                        sSiteURL,
                        sLoginName});
            // Invoke returns out values after the return value, so results[1] holds the error text
            // and results[0] the profile data. The out parameter is assigned only when Invoke
            // returns normally; if it throws, neither slot is read.
            sErrors = ((string)(results[1]));
            return ((string)(results[0]));
        }
        
        /// <summary>
        /// Shortcut with a null token.
        /// </summary>
        public void GetUserProfilesAsync(string sSiteURL, string sLoginName) {
            this.GetUserProfilesAsync(sSiteURL, sLoginName, null);
        }
        
        /// <summary>
        /// The asynchronous form has no out parameter. Both the profile data and the error text
        /// travel in the Results array of the completed event instead.
        /// </summary>
        public void GetUserProfilesAsync(string sSiteURL, string sLoginName, object userState) {
            // Lazy creation of the completion delegate.
            if ((this.GetUserProfilesOperationCompleted == null)) {
                this.GetUserProfilesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetUserProfilesOperationCompleted);
            }
            this.InvokeAsync("GetUserProfiles", new object[] {
                        sSiteURL,
                        sLoginName}, this.GetUserProfilesOperationCompleted, userState);
        }
        
        /// <summary>
        /// Raises GetUserProfilesCompleted. The typed arguments receive the full Results array, so
        /// both response values are available to the handler.
        /// </summary>
        private void OnGetUserProfilesOperationCompleted(object arg) {
            if ((this.GetUserProfilesCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetUserProfilesCompletedEvent(this, new GetUserProfilesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for GetAudiences, which takes no arguments.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/GetAudiences", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetAudiences() {
            // Empty argument array, as with GetSiteQuotaTemplates.
            object[] results = this.Invoke("GetAudiences", new object[0]);
            // Returns the audiences as one string, which the caller interprets.
            return ((string)(results[0]));
        }
        
        public void GetAudiencesAsync() {
            // Shortcut with a null token.
            this.GetAudiencesAsync(null);
        }
        
        public void GetAudiencesAsync(object userState) {
            // The delegate is built once and cached.
            if ((this.GetAudiencesOperationCompleted == null)) {
                this.GetAudiencesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetAudiencesOperationCompleted);
            }
            // An empty array again, matching the synchronous method.
            this.InvokeAsync("GetAudiences", new object[0], this.GetAudiencesOperationCompleted, userState);
        }
        
        /// <summary>
        /// Dispatches to GetAudiencesCompleted when subscribed.
        /// </summary>
        private void OnGetAudiencesOperationCompleted(object arg) {
            if ((this.GetAudiencesCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetAudiencesCompletedEvent(this, new GetAudiencesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for SetUserProfile.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/SetUserProfile", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string SetUserProfile(string sSiteURL, string sLoginName, string sPropertyXml, bool bCreateIfNotFound) {
            // Four slots in declared order: site URL, login name, property XML and the
            // bCreateIfNotFound flag. For example, passing false sends bCreateIfNotFound with the
            // text false, and the server decides what happens when the profile is absent.
            object[] results = this.Invoke("SetUserProfile", new object[] {
                        sSiteURL,
                        sLoginName,
                        sPropertyXml,
                        bCreateIfNotFound});
            // Slot 0 holds the server's reply to the profile write.
            return ((string)(results[0]));
        }
        
        public void SetUserProfileAsync(string sSiteURL, string sLoginName, string sPropertyXml, bool bCreateIfNotFound) {
            // Delegates with a null token.
            this.SetUserProfileAsync(sSiteURL, sLoginName, sPropertyXml, bCreateIfNotFound, null);
        }
        
        public void SetUserProfileAsync(string sSiteURL, string sLoginName, string sPropertyXml, bool bCreateIfNotFound, object userState) {
            // Lazy creation of the completion delegate for SetUserProfile.
            if ((this.SetUserProfileOperationCompleted == null)) {
                this.SetUserProfileOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSetUserProfileOperationCompleted);
            }
            // The array must mirror the synchronous call, including the position of the flag.
            this.InvokeAsync("SetUserProfile", new object[] {
                        sSiteURL,
                        sLoginName,
                        sPropertyXml,
                        bCreateIfNotFound}, this.SetUserProfileOperationCompleted, userState);
        }
        
        /// <summary>
        /// Raises SetUserProfileCompleted with the completion data.
        /// </summary>
        private void OnSetUserProfileOperationCompleted(object arg) {
            if ((this.SetUserProfileCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SetUserProfileCompletedEvent(this, new SetUserProfileCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for AddOrUpdateAudience.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/AddOrUpdateAudience", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AddOrUpdateAudience(string sAudienceXml, AddAudienceOptions options) {
            // Audience XML first, then options. The XML string is escaped as element text.
            object[] results = this.Invoke("AddOrUpdateAudience", new object[] {
                        sAudienceXml,
                        options});
            // Returns the reply string.
            return ((string)(results[0]));
        }
        
        public void AddOrUpdateAudienceAsync(string sAudienceXml, AddAudienceOptions options) {
            // Shortcut with a null token.
            this.AddOrUpdateAudienceAsync(sAudienceXml, options, null);
        }
        
        public void AddOrUpdateAudienceAsync(string sAudienceXml, AddAudienceOptions options, object userState) {
            // One-time creation of the cached callback.
            if ((this.AddOrUpdateAudienceOperationCompleted == null)) {
                this.AddOrUpdateAudienceOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddOrUpdateAudienceOperationCompleted);
            }
            // Same order as the synchronous method.
            this.InvokeAsync("AddOrUpdateAudience", new object[] {
                        sAudienceXml,
                        options}, this.AddOrUpdateAudienceOperationCompleted, userState);
        }
        
        /// <summary>
        /// Forwards the completion to AddOrUpdateAudienceCompleted subscribers.
        /// </summary>
        private void OnAddOrUpdateAudienceOperationCompleted(object arg) {
            if ((this.AddOrUpdateAudienceCompletedEvent != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddOrUpdateAudienceCompletedEvent(this, new AddOrUpdateAudienceCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for GetMySiteData, which takes only a site URL.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/GetMySiteData", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetMySiteData(string sSiteURL) {
            // One-slot array holding the site URL string.
            object[] results = this.Invoke("GetMySiteData", new object[] {
                        sSiteURL});
            // The returned string is passed back unparsed.
            return ((string)(results[0]));
        }
        
        public void GetMySiteDataAsync(string sSiteURL) {
            // Starts the call with a null token.
            this.GetMySiteDataAsync(sSiteURL, null);
        }
        
        public void GetMySiteDataAsync(string sSiteURL, object userState) {
            // Lazy creation of the delegate.
            if ((this.GetMySiteDataOperationCompleted == null)) {
                this.GetMySiteDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetMySiteDataOperationCompleted);
            }
            // Same single argument as the synchronous form.
            this.InvokeAsync("GetMySiteData", new object[] {
                        sSiteURL}, this.GetMySiteDataOperationCompleted, userState);
        }
        
        /// <summary>
        /// Dispatches to GetMySiteDataCompleted when a handler is attached.
        /// </summary>
        private void OnGetMySiteDataOperationCompleted(object arg) {
            if ((this.GetMySiteDataCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetMySiteDataCompleted(this, new GetMySiteDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for AddFormTemplateToContentType. Its byte array is also marked base64Binary.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/AddFormTemplateToContentType", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AddFormTemplateToContentType(string targetListId, [global::System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] docTemplate, string cTypeXml, string changedLookupFields) {
            // The order is list id, template bytes, content type XML, then changed lookup fields.
            // The list id travels as a string, so its format is not checked here. The bytes are
            // written as base64 text under docTemplate.
            object[] results = this.Invoke("AddFormTemplateToContentType", new object[] {
                        targetListId,
                        docTemplate,
                        cTypeXml,
                        changedLookupFields});
            // Returns the server's reply for the form template.
            return ((string)(results[0]));
        }
        
        public void AddFormTemplateToContentTypeAsync(string targetListId, byte[] docTemplate, string cTypeXml, string changedLookupFields) {
            // Shortcut with a null token.
            this.AddFormTemplateToContentTypeAsync(targetListId, docTemplate, cTypeXml, changedLookupFields, null);
        }
        
        /// <summary>
        /// Serialization follows the synchronous method's metadata, so the bytes are sent as base64
        /// here as well.
        /// </summary>
        public void AddFormTemplateToContentTypeAsync(string targetListId, byte[] docTemplate, string cTypeXml, string changedLookupFields, object userState) {
            // The callback is created once and reused.
            if ((this.AddFormTemplateToContentTypeOperationCompleted == null)) {
                this.AddFormTemplateToContentTypeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddFormTemplateToContentTypeOperationCompleted);
            }
            this.InvokeAsync("AddFormTemplateToContentType", new object[] {
                        targetListId,
                        docTemplate,
                        cTypeXml,
                        changedLookupFields}, this.AddFormTemplateToContentTypeOperationCompleted, userState);
        }
        
        /// <summary>
        /// Raises AddFormTemplateToContentTypeCompleted with the completion data.
        /// </summary>
        private void OnAddFormTemplateToContentTypeOperationCompleted(object arg) {
            if ((this.AddFormTemplateToContentTypeCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddFormTemplateToContentTypeCompleted(this, new AddFormTemplateToContentTypeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for Apply2013Theme.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/Apply2013Theme", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Apply2013Theme(string colorPaletteUrl, string spFontUrl, string bgImageUrl) {
            // The three URLs are sent as plain strings in the order palette, font, background
            // image. No URL is validated before sending, and any of them may be null.
            object[] results = this.Invoke("Apply2013Theme", new object[] {
                        colorPaletteUrl,
                        spFontUrl,
                        bgImageUrl});
            // Slot 0 carries the reply to the theme request.
            return ((string)(results[0]));
        }
        
        public void Apply2013ThemeAsync(string colorPaletteUrl, string spFontUrl, string bgImageUrl) {
            // Shortcut with a null token.
            this.Apply2013ThemeAsync(colorPaletteUrl, spFontUrl, bgImageUrl, null);
        }
        
        public void Apply2013ThemeAsync(string colorPaletteUrl, string spFontUrl, string bgImageUrl, object userState) {
            // Lazy one-time creation of the completion delegate.
            if ((this.Apply2013ThemeOperationCompleted == null)) {
                this.Apply2013ThemeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnApply2013ThemeOperationCompleted);
            }
            // Array layout matches the synchronous call.
            this.InvokeAsync("Apply2013Theme", new object[] {
                        colorPaletteUrl,
                        spFontUrl,
                        bgImageUrl}, this.Apply2013ThemeOperationCompleted, userState);
        }
        
        /// <summary>
        /// Forwards completion to Apply2013ThemeCompleted subscribers.
        /// </summary>
        private void OnApply2013ThemeOperationCompleted(object arg) {
            if ((this.Apply2013ThemeCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.Apply2013ThemeCompleted(this, new Apply2013ThemeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for AddTermstoreLanguages.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/AddTermstoreLanguages", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AddTermstoreLanguages(string sTargetTermStoreGuid, string sLangaugesXML) {
            // The term store id travels as a string, followed by the languages XML. Element names
            // are the parameter names exactly as written, including sLangaugesXML, so renaming a
            // parameter changes the request.
            object[] results = this.Invoke("AddTermstoreLanguages", new object[] {
                        sTargetTermStoreGuid,
                        sLangaugesXML});
            // Returns the reply string.
            return ((string)(results[0]));
        }
        
        public void AddTermstoreLanguagesAsync(string sTargetTermStoreGuid, string sLangaugesXML) {
            // Shortcut with a null token.
            this.AddTermstoreLanguagesAsync(sTargetTermStoreGuid, sLangaugesXML, null);
        }
        
        public void AddTermstoreLanguagesAsync(string sTargetTermStoreGuid, string sLangaugesXML, object userState) {
            // The cached callback is built on first use.
            if ((this.AddTermstoreLanguagesOperationCompleted == null)) {
                this.AddTermstoreLanguagesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddTermstoreLanguagesOperationCompleted);
            }
            // Same two slots as the synchronous method.
            this.InvokeAsync("AddTermstoreLanguages", new object[] {
                        sTargetTermStoreGuid,
                        sLangaugesXML}, this.AddTermstoreLanguagesOperationCompleted, userState);
        }
        
        /// <summary>
        /// Raises AddTermstoreLanguagesCompleted when a handler is attached.
        /// </summary>
        private void OnAddTermstoreLanguagesOperationCompleted(object arg) {
            if ((this.AddTermstoreLanguagesCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddTermstoreLanguagesCompleted(this, new AddTermstoreLanguagesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Binding for AddTermGroup.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.brabefen.net/AddTermGroup", RequestNamespace="http://www.brabefen.net/", ResponseNamespace="http://www.brabefen.net/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AddTermGroup(string targetTermStoreGuid, string termGroupXml, bool includeGroupXmlInResult) {
            // Term store id, group XML, then a flag. With includeGroupXmlInResult set to true, the
            // request asks the server to put the group XML into the returned string. What comes
            // back then depends on the server.
            object[] results = this.Invoke("AddTermGroup", new object[] {
                        targetTermStoreGuid,
                        termGroupXml,
                        includeGroupXmlInResult});
            // Slot 0 holds the reply, with or without group XML depending on the flag and the
            // server.
            return ((string)(results[0]));
        }
        
        public void AddTermGroupAsync(string targetTermStoreGuid, string termGroupXml, bool includeGroupXmlInResult) {
            // Forwards to the token-taking AddTermGroupAsync overload with a null token, so the
            // completion cannot be told apart from other pending calls by UserState.
            this.AddTermGroupAsync(targetTermStoreGuid, termGroupXml, includeGroupXmlInResult, null);
        }
    }
}

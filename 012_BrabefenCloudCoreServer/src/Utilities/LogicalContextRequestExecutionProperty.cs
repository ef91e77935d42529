using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Models;
using System;
using System.Activities;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using ComponentModel = System.ComponentModel;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Allows the current request and context to be threaded in a wes workflow environment.
    /// </summary>
    [DataContract]
    public class LogicalContextRequestExecutionProperty : IExecutionProperty, IPropertyRegistrationCallback
    {
        const string LogicalDataKey = "request";

        [DataMember]
        private Object _prevValue;

        [DataMember]
        private Object _value;

        [DataMember]
        private string _oldCorrelationId;

        /// <summary>
        /// Returns the request as distribyted through the execution thread.
        /// </summary>
        public JobMessage Value
        {
            get
            {
                return (JobMessage)CallContext.LogicalGetData(LogicalDataKey);
            }
        }

        /// <summary>
        /// Clean up thread after execution.
        /// </summary>
        public void CleanupWorkflowThread()
        {
            CallContext.LogicalSetData(LogicalDataKey, _prevValue);
            _prevValue = null;

            InstrumentationUtility.SetCorrelationId(_oldCorrelationId);
        }

        /// <summary>
        /// Establish the thread through execution.
        /// </summary>
        public void SetupWorkflowThread()
        {
            _prevValue = CallContext.LogicalGetData(LogicalDataKey);
            CallContext.LogicalSetData(LogicalDataKey, _value);

            _oldCorrelationId = InstrumentationUtility.SetCorrelationId(((JobMessage)_value).Id.ToString());
        }

        void IPropertyRegistrationCallback.Register(RegistrationContext context)
        {
            //Do Nothing
        }

        void IPropertyRegistrationCallback.Unregister(RegistrationContext context)
        {
            //Do Nothing
        }

        public LogicalContextRequestExecutionProperty( JobMessage request)
        {
            _value = request;
        }
    }
}

/*
 * Reply to a service request, matched to it by correlation id. It carries the caller's user
 * context, a numeric result code, a message, an optional URL and extra string properties. Two
 * factory methods build fixed responses for an abort and for a suspend. Each sets its own code and
 * message, and the suspend response records how it was suspended in ExtendedProperties.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Models
{
    [DataContract]
    public sealed class ServiceResponseMessage
    {
        [DataMember]
        public string CorrelationId;

        [DataMember]
        public UserContext UserContext;

        [DataMember]
        public int ResultCode;

        [DataMember]
        public string ResultMsg;

        [DataMember]
        public string ResultUrl;

        /// <summary>
        /// Initialized here so the factory methods can Add entries straight away without a null
        /// check.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ExtendedProperties = new Dictionary<string, string>();

        public ServiceResponseMessage()
        {
        }

        /// <summary>
        /// Creating the UserContext throws if the provider is null or its context is unknown, so
        /// this constructor throws in those cases too.
        /// </summary>
        public ServiceResponseMessage(string correlationId, IUserContextProvider userContext)
        {
            this.CorrelationId = correlationId;
            this.UserContext = new UserContext(userContext);
        }

        /// <summary>
        /// The abort response always uses code 410, and its ExtendedProperties stays empty.
        /// </summary>
        public static ServiceResponseMessage ForAbort(string correlationId
                                                     ,IUserContextProvider userContext)
        {
            return new ServiceResponseMessage()
            {
                CorrelationId = correlationId
              ,UserContext = new UserContext(userContext)
              ,ResultCode = 410
              ,ResultMsg = "External service interrupted for Abort"
            };
        }

        public static ServiceResponseMessage ForSuspend(string correlationId
                                                        ,IUserContextProvider userContext
                                                        ,string suspendType
                                                        ,bool isAutoSuspend = true
                                                        ,TimeSpan? resumeAfter = null)
        {
            ServiceResponseMessage suspendResult = new ServiceResponseMessage()
            {
                CorrelationId = correlationId
                ,UserContext = new UserContext(userContext)
                ,ResultCode = 206
                ,ResultMsg = "Exernal service interrupted for Suspend."
            };
            // The dictionary is new at this point, so these keys cannot already exist and Add
            // cannot throw for a duplicate. The bool is stored as "True" or "False".
            suspendResult.ExtendedProperties.Add("SuspendType", suspendType);
            suspendResult.ExtendedProperties.Add("IsAutoSuspend", isAutoSuspend.ToString());
            if(resumeAfter.HasValue)
            {
                // Added only when a delay is given, using TimeSpan's default text form; for
                // example, 90 minutes becomes "01:30:00".
                suspendResult.ExtendedProperties.Add("ResumeAfter", resumeAfter.Value.ToString());
            }
            return suspendResult;
        }
    }
}

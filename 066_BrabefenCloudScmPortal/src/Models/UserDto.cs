using System;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Scm.Portal
{
    [DataContract]
    public class UserDto
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Tenant { get; set; }

        internal static UserDto CopyFrom(ICoreServiceFactory factory)
        {
            var userCtx = factory.GetUserContextProvider();
            return new UserDto { Id = userCtx.UserId, UserName = userCtx.UserName, Tenant = userCtx.CurrentTenant };
        }
    }
}

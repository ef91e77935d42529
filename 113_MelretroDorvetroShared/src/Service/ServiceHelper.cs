namespace Melretro.Dorvetro.Shared.Service
{
    using System;
    using System.Runtime.Remoting;

    public static class ServiceHelper
    {
        /// <summary>
        /// Gets the Uri of the service for remoting at client
        /// </summary>
        /// <param name="service">Service object</param>
        /// <returns>Url of the service</returns>
        public static Uri
            GetServiceInstanceUri(
                IServiceBase service )
        {
            if ( service == null ) { throw new ArgumentNullException( "service" ); }

            string serviceUrl = RemotingServices.GetObjectUri( (MarshalByRefObject)service );
            if ( serviceUrl == null )
            {
                return null;
            }
            try
            {
                return new Uri( serviceUrl, UriKind.RelativeOrAbsolute );
            }
            catch
            {
                return null;
            }
        }
    }
}

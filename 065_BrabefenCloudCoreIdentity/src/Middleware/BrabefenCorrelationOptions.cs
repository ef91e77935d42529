using Owin;

namespace Brabefen.Cloud.Core.Identity.Middleware
{
    public class BrabefenCorrelationOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BrabefenCorrelationOptions"/> class.
        /// </summary>
        public BrabefenCorrelationOptions(IAppBuilder app) 
        {}
    }
}

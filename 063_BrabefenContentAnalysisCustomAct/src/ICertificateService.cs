/*
 * Contract for an installer action that binds store certificates within a session.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace Brabefen.ContentAnalysis.CustomActions
{
    internal interface ICertificateService
    {
        ActionResult BindStoreCertificates(Session session);
    }
}

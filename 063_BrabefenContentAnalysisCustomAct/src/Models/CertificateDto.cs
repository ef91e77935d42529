/*
 * Plain data holder pairing a certificate's name with its thumbprint.
 */
namespace Brabefen.ContentAnalysis.CustomActions.Models
{
    public class CertificateDto
    {
        public string CertificateName { get; set; }

        public string Thumbprint { get; set; }
    }
}

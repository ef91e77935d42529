/*
 * Result of creating a container, carrying its shared access signature and its primary and
 * secondary URIs.
 */
namespace Brabefen.Azure
{
    public class ContainerCreateResponse : Response
    {
        /// <summary>
        /// All three strings start empty rather than null, so an unset result still holds non-null
        /// values.
        /// </summary>
        public ContainerCreateResponse()
        {
            SharedAccessSignature = string.Empty;
            PrimaryUri = string.Empty;
            SecondaryUri = string.Empty;
        }

        public string SharedAccessSignature { get; set; }

        public string PrimaryUri { get; set; }

        public string SecondaryUri { get; set; }
    }
}

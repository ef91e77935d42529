/*
 * Pair of URIs for one resource, a full-access one and a migration one, set through the
 * constructor and read-only to callers.
 */
namespace Brabefen.Azure
{
    public class SasResource
    {
        public SasResource(string fullAccessUri, string migrationUri)
        {
            FullAccessUri = fullAccessUri;
            MigrationUri = migrationUri;
        }

        public string FullAccessUri { get; private set; }
        public string MigrationUri { get; private set; }
    }
}

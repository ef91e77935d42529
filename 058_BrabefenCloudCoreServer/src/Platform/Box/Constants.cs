/*
 * Keys and type values that the mappers read from Box JSON, plus two numeric limits, one a request
 * count and one a period in seconds.
 */
namespace Brabefen.Cloud.Core.Server.Platform.Box
{
    internal static class Constants
    {
        internal const string ENTRIES = "entries";
        internal const string ACCESSIBLE_BY = "accessible_by";
        internal const string LOGIN = "login";
        internal const string ID = "id";
        internal const string NAME = "name";
        internal const string ROLE = "role";
        internal const string TYPE = "type";

        /// <summary>
        /// Compared against the "type" field to choose between building a CloudGroup and a
        /// CloudUser.
        /// </summary>
        internal const string TYPE_GROUP = "group";
        internal const string TYPE_USER = "user";

        internal const int MAX_NUMBER_OF_REQUEST = 10;
        internal const int THROTTLING_PERIOD_IN_SECONDS = 1;
    }
}

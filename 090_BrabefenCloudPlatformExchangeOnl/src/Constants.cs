/*
 * Holds shared literals: a folder class, two connection property keys and a default record limit.
 */
namespace Brabefen.Cloud.Platform.ExchangeOnline
{
    class Constants
    {
        internal const string FOLDER_CLASS_IPF_NOTE = "IPF.Note";

        internal static readonly string GraphToken = "GraphToken";
        internal static readonly string OutlookToken = "OutlookToken";
        internal static readonly int DefaultRecordsLimit = 100;
    }
}

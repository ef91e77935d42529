/*
 * Names of custom fields, valued by declaration order from ImportID at 0 to JobExchangeTopic at
 * 20, so inserting a member shifts the value of every later one.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum CustomFields
    {
        ImportID,
        JobID,
        ModelID,
        FileID,
        ProfileId,
        FileLocation,
        CorrelationID,
        ReplyQueue,
        UserContext,
        ParentFileID,
        CoreJobID,
        FolderLocation,
        TenantJobId,
        CorpusSourceId,
        FileExtension,
        ConnectionId,
        ImpersonateUserId,
        CAJobId,
        SubscriptionId,
        JobExchange,
        JobExchangeTopic
    }
}

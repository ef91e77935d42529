/*
 * Carries one search result for a request. It holds the GUID, name and description, the nullable
 * next full and differential execution dates, their schedule ids and site collection lock types,
 * the request source and whether the request is ad hoc. The constructor fixes all of these through
 * private setters. The two schedule interval texts stay publicly settable, so a caller can fill
 * them in after construction.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class SearchRequestResult
    {
        public Guid RequestGuid { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public DateTime? NextExecutionDate { get; private set; }
        public DateTime? NextDiffExecutionDate { get; private set; }
        public DateTime LastModifiedDate { get; private set; }
        public int FullScheduleId { get; private set; }
        public int DiffScheduleId { get; private set; }
        public RequestSourceType RequestSource { get; private set; }
        public bool IsAdhoc { get; private set; }
        public SiteCollectionLockType FullSiteCollectionLockType { get; private set; }
        public SiteCollectionLockType DiffSiteCollectionLockType { get; private set; }
        /// <summary>
        /// The constructor doesn't set this or the next property, so both are null until assigned.
        /// </summary>
        public string FullScheduleIntervalText { get; set; }
        public string DiffScheduleIntervalText { get; set; }

        public SearchRequestResult(Guid requestGuid, string name, string description, DateTime? nextExecutionDate, DateTime? nextDiffExecutionDate,
            DateTime lastModifiedDate, int fullScheduleId, int diffScheduleId, RequestSourceType requestSource, bool isAdhoc, SiteCollectionLockType fullSiteCollectionLockType, SiteCollectionLockType diffSiteCollectionLockType)
        {
            RequestGuid = requestGuid;
            Name = name;
            Description = description;
            NextExecutionDate = nextExecutionDate;
            NextDiffExecutionDate = nextDiffExecutionDate;
            LastModifiedDate = lastModifiedDate;
            FullScheduleId = fullScheduleId;
            DiffScheduleId = diffScheduleId;
            RequestSource = requestSource;
            IsAdhoc = isAdhoc;
            FullSiteCollectionLockType = fullSiteCollectionLockType;
            DiffSiteCollectionLockType = diffSiteCollectionLockType;
        }
    }
}

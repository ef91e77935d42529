/*
 * Two custom workflow tracking records that report job progress. JobMilestone, emitted under the
 * name "JobMileStone", carries a milestone name and a progress percentage. ContentCheckPoint
 * carries a checkpoint name and a percentage. Both keep their values in the record's Data
 * dictionary under lower-case keys, written through the properties by the constructors.
 */
using System.Activities.Tracking;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Compute.Tracking
{
    public class JobMilestone : CustomTrackingRecord
    {
        const string MILESTONE = "milestone";

        const string PROGRESS = "progress";

        public string MileStone
        {
            get
            {
                object thisRecord = null;

                Data.TryGetValue(MILESTONE, out thisRecord);

                return (string)thisRecord;
            }
            set
            {
                Data[MILESTONE] = value;
            }
        }

        public int ProgressPercent
        {
            get
            {
                object thisRecord = null;

                Data.TryGetValue(PROGRESS, out thisRecord);

                // Unboxing needs the stored object to be an int; the constructor always writes
                // one, so a progress of 40 reads back as 40.
                return (int)thisRecord;
            }
            set
            {
                Data[PROGRESS] = value;
            }
        }

        /// <summary>
        /// The percentage is stored as given; nothing here limits it to the range 0 to 100.
        /// </summary>
        public JobMilestone(string name, int progress)
            : base("JobMileStone")
        {
            MileStone = name;
            ProgressPercent = progress;
        }


    }

    public class ContentCheckPoint : CustomTrackingRecord
    {
        const string CHECKPOINT = "checkpoint";

        const string PROGRESS = "progress";
        
        public string CheckPoint
        {
            get
            {
                object thisRecord = null;

                Data.TryGetValue(CHECKPOINT, out thisRecord);

                return (string)thisRecord;
            }
            set
            {
                Data[CHECKPOINT] = value;
            }
        }

        public int ProgressPercent
        {
            get
            {
                object thisRecord = null;

                Data.TryGetValue(PROGRESS, out thisRecord);

                // Same unboxing rule as JobMilestone: the constructor's int is what this cast
                // reads.
                return (int) thisRecord;
            }
            set
            {
                Data[PROGRESS] = value;
            }
        }

        public ContentCheckPoint(ILocation content, string checkPoint, int progress) : base("ContentCheckPoint")
        {
            CheckPoint = checkPoint;
            ProgressPercent = progress;
        }
    }

}

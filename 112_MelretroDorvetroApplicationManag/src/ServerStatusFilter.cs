/*
 * Turns a time frame into a from/to date range and then into search conditions on operation dates
 * for a farm. Construction sets the Last7Days default and calls Refresh. Refresh recomputes both
 * dates from the current local time unless the time frame is Custom, where the caller sets the
 * dates directly. The two ToSearchConditions overloads convert the range to UTC. One filters on
 * the queued date for a given farm, the other on the start date for the active farm. The class is
 * serializable and clonable, and deserialization resets the default time frame first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.SearchConditions;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    /// <summary>
    /// Every field is a DateTime or an enum value, so serialization and MemberwiseClone copy the
    /// whole state.
    /// </summary>
    [Serializable]
    public class ServerStatusFilter : ICloneable
    {
        #region Members

        private DateTime fromDate;
        private DateTime toDate;
        private StatusTimeFrame timeFrame;

        #endregion

        #region Properties

        /// <summary>
        /// Start date
        /// </summary>
        public DateTime FromDate
        {
            get { return fromDate; }
            set { fromDate = value; }
        }

        /// <summary>
        /// End date
        /// </summary>
        public DateTime ToDate
        {
            get { return toDate; }
            set { toDate = value; }
        }

        /// <summary>
        /// The time frame in quick select mode
        /// </summary>
        public StatusTimeFrame TimeFrame
        {
            get { return timeFrame; }
            set { timeFrame = value; }
        }

        #endregion

        #region Constructors

        public ServerStatusFilter()
        {
            InitDefaults();
            // Must follow InitDefaults, because Refresh reads TimeFrame to pick the range.
            Refresh();          // recalculate start and end date based on timeframe
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// calculates start and end date based on timeframe
        /// </summary>
        public void Refresh()
        {
            // Custom keeps the caller's FromDate and ToDate untouched.
            if (TimeFrame == StatusTimeFrame.Custom)
                return;

            DateTime curTime = DateTime.Now;
            // Every quick-select range ends at the last second of today, except Yesterday, which
            // overrides this.
            ToDate = new DateTime(curTime.Year, curTime.Month, curTime.Day, 23, 59, 59);

            switch (TimeFrame)
            {
                case StatusTimeFrame.Last30Days:
                    {

                        FromDate = ToDate.AddDays(-30);    // start from previous day
                        break;
                    }
                case StatusTimeFrame.Last14Days:
                    {

                        FromDate = ToDate.AddDays(-14);    // start from previous day
                        break;
                    }
                case StatusTimeFrame.Last7Days:
                    {
                        FromDate = ToDate.AddDays(-7);      // start from previous day
                        break;
                    }
                case StatusTimeFrame.Yesterday:
                    {
                        // The start becomes D−1 at 23:59:59 and is trimmed to D−1 at 00:00 below,
                        // so the range runs from yesterday midnight to today midnight.
                        FromDate = ToDate.AddDays(-1);
                        ToDate = new DateTime(curTime.Year, curTime.Month, curTime.Day, 0, 0, 0);        // trim end to 0:0:0
                        break;
                    }
                case StatusTimeFrame.Today:
                    {
                        // From today's midnight to ToDate at 23:59:59.
                        FromDate = new DateTime(curTime.Year, curTime.Month, curTime.Day, 0, 0, 0);
                        break;
                    }
                case StatusTimeFrame.Custom:
                    {
                        break;
                    }
            }

            // Trims every computed start to midnight, so the ranges begin at the start of a day.
            FromDate = new DateTime(FromDate.Year, FromDate.Month, FromDate.Day, 0, 0, 0);
        }

        public IList<SearchCondition> ToSearchConditions(Guid farmId)
        {
            Logger.Instance.Debug(this.ToString());
            var sc = new List<SearchCondition>();
            // Local dates are converted to UTC before querying, and the queued date is filtered
            // for the given farm.
            sc.Add(new OperationQueuedDateSearchCondition(ConditionOperator.GreaterThanEqual, FromDate.ToUniversalTime()));
            sc.Add(new OperationQueuedDateSearchCondition(ConditionOperator.LessThanEqual, ToDate.ToUniversalTime()));
            sc.Add(new RequestFarmIdSearchCondition(farmId));
            return sc;
        }

        public IList<SearchCondition> ToSearchConditions()
        {
            Logger.Instance.Debug(this.ToString());
            var sc = new List<SearchCondition>();
            // Unlike the overload above, this filters on the operation start date.
            sc.Add(new OperationStartDateSearchCondition(ConditionOperator.GreaterThanEqual, FromDate.ToUniversalTime()));
            sc.Add(new OperationStartDateSearchCondition(ConditionOperator.LessThanEqual, ToDate.ToUniversalTime()));
            // Needs an active farm connection, because the farm id comes from
            // ApplicationModel.Instance.
            sc.Add(new RequestFarmIdSearchCondition(ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm));
            return sc;

        }

        public override string ToString()
        {
            // The UTC offset is logged to help relate the local dates to the UTC values in the
            // conditions.
            return string.Format("ServerStatusFilter: {0}, from {1} to {2}, UTC Offset = {3}",
                                 TimeFrame.ToString(),
                                 FromDate.ToString(),
                                 ToDate.ToString(),
                                 System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString());
        }
        #endregion

        #region Private Methods

        private void InitDefaults()
        {
            TimeFrame = StatusTimeFrame.Last7Days;      // the default
        }

        #endregion
        #region Serialization
        /// <summary>
        /// Runs before stored field values are applied, so TimeFrame falls back to Last7Days only
        /// when the stream does not overwrite it; the dates are not recomputed.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        void OnDeserializingMethod(System.Runtime.Serialization.StreamingContext context)
        {
            InitDefaults();
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // A shallow copy is enough, because all three fields are value types and the clone is
            // fully independent.
            return MemberwiseClone() as ServerStatusFilter;
        }

        #endregion
    }
}

/*
 * Holds a date range whose setters widen each bound to whole days, so StartDate lands on midnight
 * and EndDate on 23:59:59 of its day.
 */
using System;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    [Serializable]
    public struct DateRangeFilter
    {
        private DateTime _endDate;
        private DateTime _startDate;

        public DateTime EndDate
        {
            get { return _endDate; }
            set { _endDate = new DateTime(value.Year, value.Month, value.Day, 23, 59, 59); }
        }

        public DateTime StartDate
        {
            get { return _startDate; }
            set { _startDate = value.Date; }
        }
    }
}

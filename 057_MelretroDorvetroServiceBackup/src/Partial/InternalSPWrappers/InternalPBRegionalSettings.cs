/*
 * Holds a copy of a web's regional settings so they can be stored in the backup. Either
 * constructor fills the twelve readonly fields once, one from the upgrade-format object and one
 * from a live SPRegionalSettings. The getters return those values unchanged. The class does not
 * derive from InternalPBSerializedObject, so it carries no id or name of its own and is reached
 * only through whatever object holds it.
 */
using System;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// Serializable so these values are carried along with the object that references them; all
    /// state lives in the readonly fields below.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBRegionalSettings
    {
        /// <summary>
        /// Field types match the source properties: the short, uint and bool values are assigned in
        /// both constructors without casts or range checks.
        /// </summary>
        private readonly short adjustHijriDays;
        private readonly short alternateCalendarType;
        private readonly short calendarType;
        private readonly short collation;
        /// <summary>
        /// First day of week and locale id are unsigned, unlike the other numeric settings, because
        /// that is the type both sources supply.
        /// </summary>
        private readonly uint firstDayOfWeek;
        private readonly short firstWeekOfYear;
        private readonly uint localeId;
        private readonly bool showWeeks;
        private readonly bool time24;
        private readonly short workDayEndHour;
        private readonly short workDays;
        private readonly short workDayStartHour;

        internal short AdjustHijriDays
        {
            get { return adjustHijriDays; }
        }

        internal short AlternateCalendarType
        {
            get { return alternateCalendarType; }
        }

        internal short CalendarType
        {
            get { return calendarType; }
        }

        internal short Collation
        {
            get { return collation; }
        }

        internal uint FirstDayOfWeek
        {
            get { return firstDayOfWeek; }
        }

        internal short FirstWeekOfYear
        {
            get { return firstWeekOfYear; }
        }

        internal uint LocaleId
        {
            get { return localeId; }
        }

        internal bool ShowWeeks
        {
            get { return showWeeks; }
        }

        internal bool Time24
        {
            get { return time24; }
        }

        internal short WorkDayEndHour
        {
            get { return workDayEndHour; }
        }

        internal short WorkDayStartHour
        {
            get { return workDayStartHour; }
        }

        internal short WorkDays
        {
            get { return workDays; }
        }

        /// <summary>
        ///     Parameterized constructor. Initializes a new instance of the class
        ///     <see cref="InternalPBRegionalSettings" />
        ///     using the specified arguments.
        /// </summary>
        /// <param name="spRegionalSettings">Upgrade object being mapped</param>
        internal InternalPBRegionalSettings(UpgradeInternalPBRegionalSettings spRegionalSettings)
        {
            // Each value is copied as-is and nothing is checked, so an out-of-range number in the
            // upgrade object is carried into the backup unchanged.
            adjustHijriDays = spRegionalSettings.AdjustHijriDays;
            alternateCalendarType = spRegionalSettings.AlternateCalendarType;
            calendarType = spRegionalSettings.CalendarType;
            collation = spRegionalSettings.Collation;
            firstDayOfWeek = spRegionalSettings.FirstDayOfWeek;
            firstWeekOfYear = spRegionalSettings.FirstWeekOfYear;
            localeId = spRegionalSettings.LocaleId;
            showWeeks = spRegionalSettings.ShowWeeks;
            time24 = spRegionalSettings.Time24;
            workDayEndHour = spRegionalSettings.WorkDayEndHour;
            // Start and end hours are stored independently; nothing checks that the start comes
            // before the end.
            workDayStartHour = spRegionalSettings.WorkDayStartHour;
            workDays = spRegionalSettings.WorkDays;
        }

        /// <summary>
        ///     Parameterized constructor. Initializes a new instance of the class
        ///     <see cref="InternalPBRegionalSettings" />
        ///     using the specified arguments.
        /// </summary>
        /// <param name="spRegionalSettings">SharePoint object being mapped</param>
        internal InternalPBRegionalSettings(SPRegionalSettings spRegionalSettings)
        {
            // The same twelve assignments are made from a live SPRegionalSettings. Narrowing any
            // field type here would break these assignments, since they rely on the property types
            // matching.
            adjustHijriDays = spRegionalSettings.AdjustHijriDays;
            alternateCalendarType = spRegionalSettings.AlternateCalendarType;
            calendarType = spRegionalSettings.CalendarType;
            collation = spRegionalSettings.Collation;
            firstDayOfWeek = spRegionalSettings.FirstDayOfWeek;
            firstWeekOfYear = spRegionalSettings.FirstWeekOfYear;
            localeId = spRegionalSettings.LocaleId;
            showWeeks = spRegionalSettings.ShowWeeks;
            time24 = spRegionalSettings.Time24;
            workDayEndHour = spRegionalSettings.WorkDayEndHour;
            workDayStartHour = spRegionalSettings.WorkDayStartHour;
            workDays = spRegionalSettings.WorkDays;
        }
    }
}

// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPRegionalSettings
    {
        public short AdjustHijriDays { get; set; }
        public short AlternateCalendarType { get; set; }
        public short CalendarType { get; set; }
        public short Collation { get; set; }
        public uint FirstDayOfWeek { get; set; }
        public short FirstWeekOfYear { get; set; }
        public uint LocaleId { get; set; } = 1033;
        public bool ShowWeeks { get; set; }
        public bool Time24 { get; set; }
        public short WorkDayEndHour { get; set; }
        public short WorkDayStartHour { get; set; }
        public short WorkDays { get; set; }

        /// <summary>The farm's language packs: English (1033) unless the calling code or a test adds others.</summary>
        public static SPLanguageCollection GlobalInstalledLanguages { get; } = new SPLanguageCollection { new SPLanguage(1033) };
        /// <summary>The language the farm was installed in: the first installed language.</summary>
        public static SPLanguage GlobalServerLanguage { get { return GlobalInstalledLanguages[0]; } }
    }
}

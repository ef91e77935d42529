using System;

namespace Brabefen.SharePoint.Adapters
{
    [Flags]
    public enum AdapterSupportedFlags
    {
        None = 0,
        ReadData = 1,
        WriteData = 2,
        Copy = 4,
        Delete = 8
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AdapterSupportsAttribute : Attribute
    {
        public AdapterSupportsAttribute(AdapterSupportedFlags flags)
        {
            Flags = flags;
        }

        public AdapterSupportedFlags Flags { get; private set; }
    }

    /// <summary>The short name (OM, WS, DB ...) a connection's AdapterType attribute uses for the adapter.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AdapterShortNameAttribute : Attribute
    {
        public AdapterShortNameAttribute(string shortName)
        {
            ShortName = shortName;
        }

        public string ShortName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AdapterDisplayNameAttribute : Attribute
    {
        public AdapterDisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }
}

using System.Collections.Generic;
using System.Linq;
using Brabefen.Explorer;
using Brabefen.SharePoint;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    /// <summary>The open site connections the connection dialogs offer.</summary>
    public static class SharePointConnectionDialogUtils
    {
        public static List<SPWeb> GetActiveWebConnections()
        {
            return Settings.ActiveConnections.OfType<SPWeb>().ToList();
        }

        /// <summary>The open sites on SharePoint 2010 or later (term stores and BCS came with 2010).</summary>
        public static List<SPWeb> GetActiveSP2010WebConnections()
        {
            return GetActiveWebConnections().Where(web => web.Adapter.SharePointVersion.IsSharePoint2010OrLater).ToList();
        }

        /// <summary>A connection as a combo box entry: shown by name, equal to an entry of the same connection XML.</summary>
        public class SPConnectionWrapper
        {
            public SPConnectionWrapper(SPConnection connection)
            {
                SPConnection = connection;
            }

            public SPConnection SPConnection { get; private set; }

            public override string ToString()
            {
                return SPConnection.Name + " (" + SPConnection.Url + ")";
            }

            public override bool Equals(object obj)
            {
                SPConnectionWrapper other = obj as SPConnectionWrapper;
                return other != null && (ReferenceEquals(other.SPConnection, SPConnection)
                    || other.SPConnection != null && SPConnection != null && other.SPConnection.ConnectionString == SPConnection.ConnectionString);
            }

            public override int GetHashCode()
            {
                return SPConnection == null ? 0 : SPConnection.ConnectionString.GetHashCode();
            }
        }
    }
}

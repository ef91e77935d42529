// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.Linq;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A user or group picked in a people editor; Key is its login.</summary>
    public class PickerEntity
    {
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public bool IsResolved { get; set; }
    }

    /// <summary>The people picker: accounts typed as a comma-separated list, resolved against the current web's site users.</summary>
    public class PeopleEditor : Control
    {
        public ArrayList Entities { get; } = new ArrayList();

        /// <summary>The entities that resolved to a user of the current web.</summary>
        public ArrayList ResolvedEntities { get { return new ArrayList(Entities.Cast<PickerEntity>().Where(e => e.IsResolved).ToArray()); } }

        public string CommaSeparatedAccounts
        {
            get { return string.Join(",", Entities.Cast<PickerEntity>().Select(e => e.Key)); }
            set
            {
                Entities.Clear();
                SPWeb web = SPContext.Current == null ? null : SPContext.Current.Web;
                foreach (string account in (value ?? string.Empty).Split(',').Select(a => a.Trim()).Where(a => a.Length > 0))
                {
                    SPUser user = web == null ? null : web.SiteUsers.Find(u => string.Equals(u.LoginName, account, StringComparison.OrdinalIgnoreCase));
                    Entities.Add(new PickerEntity { Key = user == null ? account : user.LoginName, DisplayText = user == null ? account : user.Name, IsResolved = user != null });
                }
            }
        }
    }
}

// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public partial class SPGroup : SPPrincipal
    {
        public SPGroup(int id, string name) { ID = id; Name = name; LoginName = name; }
        public string Description { get; set; }
        public SPPrincipal Owner { get; set; }
        public SPUserCollection Users { get; } = new SPUserCollection();
        public bool AllowMembersEditMembership { get; set; }
        public bool AllowRequestToJoinLeave { get; set; }
        public bool AutoAcceptRequestToJoinLeave { get; set; }
        public bool OnlyAllowMembersViewMembership { get; set; }
        public string RequestToJoinLeaveEmailSetting { get; set; }

        /// <summary>Adds the user to the group unless it is a member already.</summary>
        public void AddUser(SPUser user)
        {
            if (user == null) throw new System.ArgumentNullException("user");
            lock (Users) if (!Users.Exists(u => u.ID == user.ID)) Users.Add(user);
        }

        /// <summary>Commits the group's changes; this in-memory group holds them at once.</summary>
        public void Update() { }
    }
}

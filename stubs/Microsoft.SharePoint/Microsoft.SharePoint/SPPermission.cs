// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>One member's rights on a web: a permission level name and its rights mask.</summary>
    public class SPPermission
    {
        public SPPermission(int memberId, string memberName, string level, long mask)
        {
            MemberId = memberId;
            MemberName = memberName;
            Level = level;
            Mask = mask;
        }

        public int MemberId { get; private set; }
        public string MemberName { get; private set; }
        public string Level { get; private set; }
        public long Mask { get; private set; }
    }
}

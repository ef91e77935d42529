// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Globalization;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A point in the change log of a scope: a time (UTC), and for a token that a change carries, its change number.
    /// A token made from a time alone stands for the moment: changes after it come after the token.
    /// </summary>
    public class SPChangeToken
    {
        public SPChangeToken(SPChangeCollection.CollectionScope scope, Guid scopeId, DateTime changeTime) : this(scope, scopeId, changeTime, 0) { }

        public SPChangeToken(SPChangeCollection.CollectionScope scope, Guid scopeId, DateTime changeTime, long changeNumber)
        {
            Scope = scope;
            ScopeId = scopeId;
            ChangeTime = changeTime.Kind == DateTimeKind.Local ? changeTime.ToUniversalTime() : DateTime.SpecifyKind(changeTime, DateTimeKind.Utc);
            ChangeNumber = changeNumber;
        }

        public SPChangeCollection.CollectionScope Scope { get; private set; }
        public Guid ScopeId { get; private set; }
        public DateTime ChangeTime { get; private set; }
        public long ChangeNumber { get; private set; }

        /// <summary>Whether the change was logged after this point.</summary>
        internal bool Precedes(SPChange change)
        {
            return ChangeNumber > 0 ? change.ChangeToken.ChangeNumber > ChangeNumber : change.Time > ChangeTime;
        }

        /// <summary>The token as a string: version;scope;scope id;time ticks;change number.</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "1;{0};{1};{2};{3}", (int)Scope, ScopeId, ChangeTime.Ticks, ChangeNumber);
        }
    }
}

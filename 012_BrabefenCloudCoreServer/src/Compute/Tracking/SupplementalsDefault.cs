/*
 * Supplementals collection with no declared keys, which LoadFromString returns for empty input.
 * Its indexer reads null for every key, and its string constructor ignores every pair.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Compute;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Compute.Tracking
{
    public class SupplementalsDefault : SupplementalsBase
    {
        protected override void _initializeKeys()
        {
            _keys = new List<SupplementalKey>()
            {

            };

        }

        public SupplementalsDefault()
            : base()
        {
        }

        public SupplementalsDefault(string from)
            : base(from)
        {
        }
    }


}

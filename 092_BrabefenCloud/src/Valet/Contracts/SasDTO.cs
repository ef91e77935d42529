using System;

namespace Brabefen.Cloud.Valet.Contracts
{
    /// <summary>A shared access signature the valet hands out: its connection-string form and when it expires.</summary>
    public class SasDTO
    {
        public string Signature { get; set; }
        public DateTimeOffset Expiration { get; set; }
    }
}

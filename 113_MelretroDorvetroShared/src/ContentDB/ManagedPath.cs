using System;

namespace Melretro.Dorvetro.Shared.ContentDB
{
    /// <summary>
    /// Represents a SharePoint path that could be regular or fill by wildcard
    /// </summary>
    [Serializable]
    public class ManagedPath
    {
        private bool isWildCard;
        private string pathValue;

        /// <summary>
        /// Constructor for ManagedPath
        /// </summary>
        /// <param name="isWildCard">flag that determines whether this path comes filling wildcards or not</param>
        /// <param name="pathValue">value of the managed path</param>
        public ManagedPath(bool isWildCard, string pathValue)
        {
            this.isWildCard = isWildCard;
            this.pathValue = pathValue;
        }

        /// <summary>
        /// True if this path comes filling wildcards. False otherwise.
        /// </summary>
        public bool IsWildcard { get { return isWildCard; } }

        /// <summary>
        /// Value of the managed path.
        /// </summary>
        public string PathValue { get { return pathValue; } }

        /// <summary>
        /// String representation of this path value.
        /// </summary>
        public override string ToString()
        {
            return pathValue;
        }
    }
}

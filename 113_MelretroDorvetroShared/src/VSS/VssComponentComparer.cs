/*
 * An equality comparer that treats two components as the same when Name and ServerName match
 * exactly, whatever their type or other fields. It is for hashed collections and set operations.
 */
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.VSS
{
    public class VssComponentComparer : IEqualityComparer<VssComponent>
    {
        public bool Equals(VssComponent x, VssComponent y)
        {
            //Check whether the compared objects reference the same data.
            if (ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null.
            if (x == null || y == null)
                return false;

            //Check whether the components' properties are equal.
            if (x.Name == y.Name && x.ServerName == y.ServerName)
                return true;

            return false;
        }

        /// <summary>
        /// The hash XORs the same two fields that Equals compares, so equal components always get
        /// the same hash.
        /// </summary>
        public int GetHashCode(VssComponent Component)
        {
            //Get hash code for Component Name field.
            int hashProductName = Component.Name.GetHashCode();

            //Get hash code for Component ServerName.
            int hashServerName = Component.ServerName.GetHashCode();

            //Calculate the hash code for the product.
            return hashProductName ^ hashServerName;
        }
    }
}

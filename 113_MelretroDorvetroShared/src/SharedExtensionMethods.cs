namespace Melretro.Dorvetro.Shared
{
    using System.Configuration;

    public static class SharedExtensionMethods
    {
        /// <summary>
        /// An extension to KeyValueConfigurationElement Lookup to return null is the element is not found instead of an Exception.
        /// </summary>
        public static string GetValueOrNull(this KeyValueConfigurationElement value)
        {
            if (value == null)
            {
                return null;
            }

            return value.Value;
        }
    }
}

using System;

namespace Brabefen.Licensing
{
    /// <summary>The licensed products an action is offered in.</summary>
    [Flags]
    public enum ProductFlags
    {
        None = 0,
        All = ~0
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class LicensedProductsAttribute : Attribute
    {
        public LicensedProductsAttribute(ProductFlags products)
        {
            Products = products;
        }

        public ProductFlags Products { get; private set; }
    }
}

using System;

namespace Brabefen.Licensing
{
    /// <summary>The Brabefen products a program can be licensed as.</summary>
    public enum Products
    {
        None,
        /// <summary>The file share edition.</summary>
        FSS
    }

    /// <summary>Names the product an application assembly is.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ProductAttribute : Attribute
    {
        public ProductAttribute(Products product)
        {
            Product = product;
        }

        public Products Product { get; private set; }
    }
}

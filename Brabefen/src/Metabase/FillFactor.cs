using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace Brabefen.Metabase
{
    /// <summary>How many of a workspace's records have a value for a property.</summary>
    public enum FillFactorLevel
    {
        Empty,
        Low,
        Medium,
        High,
        Full
    }

    /// <summary>The fill factor of a property, as RecordList.UpdateFillFactors last measured it.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FillFactorAttribute : Attribute
    {
        public FillFactorAttribute(double fraction)
        {
            Fraction = fraction;
            Level = fraction <= 0 ? FillFactorLevel.Empty : fraction >= 1 ? FillFactorLevel.Full :
                fraction < 0.25 ? FillFactorLevel.Low : fraction > 0.75 ? FillFactorLevel.High : FillFactorLevel.Medium;
        }

        /// <summary>The share of records with a value, from 0 to 1.</summary>
        public double Fraction { get; private set; }

        public FillFactorLevel Level { get; private set; }

        public override string ToString()
        {
            return Level == FillFactorLevel.Empty || Level == FillFactorLevel.Full ? Level.ToString() : Math.Round(Fraction * 100) + "% filled";
        }
    }

    public enum RecordPropertyDescriptorSortOrder
    {
        /// <summary>Fuller properties first.</summary>
        FillLevel,
        FillFactorLevel = FillLevel,
        DisplayCategory,
        Category = DisplayCategory,
        DisplayName,
        /// <summary>The node's own (fixed) properties before the workspace's columns.</summary>
        FixedProperty
    }

    /// <summary>Orders property descriptors by each sort order in turn.</summary>
    public class RecordPropertyDescriptorComparer : IComparer
    {
        private readonly RecordPropertyDescriptorSortOrder[] m_orders;

        public RecordPropertyDescriptorComparer(RecordPropertyDescriptorSortOrder[] orders)
        {
            m_orders = orders;
        }

        public int Compare(object x, object y)
        {
            PropertyDescriptor a = (PropertyDescriptor)x, b = (PropertyDescriptor)y;
            foreach (RecordPropertyDescriptorSortOrder order in m_orders)
            {
                int result;
                switch (order)
                {
                    case RecordPropertyDescriptorSortOrder.FillLevel: result = Fraction(b).CompareTo(Fraction(a)); break;
                    case RecordPropertyDescriptorSortOrder.DisplayCategory: result = string.Compare(a.Category, b.Category, StringComparison.OrdinalIgnoreCase); break;
                    case RecordPropertyDescriptorSortOrder.FixedProperty: result = (a is RecordPropertyDescriptor).CompareTo(b is RecordPropertyDescriptor); break;
                    default: result = string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase); break;
                }
                if (result != 0)
                    return result;
            }
            return 0;
        }

        private static double Fraction(PropertyDescriptor property)
        {
            FillFactorAttribute fillFactor = (FillFactorAttribute)property.Attributes[typeof(FillFactorAttribute)];
            return fillFactor == null ? 0.5 : fillFactor.Fraction;
        }
    }
}

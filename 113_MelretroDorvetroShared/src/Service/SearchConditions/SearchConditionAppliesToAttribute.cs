/*
 * Marks which search types a condition class applies to. It is allowed only on classes, is not
 * inherited, and may repeat, so one condition can list several types.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    public sealed class SearchConditionAppliesToAttribute : Attribute
    {
        public SearchType SearchType { get; private set; }

        public SearchConditionAppliesToAttribute(SearchType searchType)
        {
            SearchType = searchType;
        }
    }
}

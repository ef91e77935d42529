using System;
using Brabefen.SharePoint.BCS;
using Brabefen.SharePoint.Taxonomy;
using Brabefen.UI.Metabase.Widgets;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    /// <summary>An auto-complete entry for a SharePoint value: entries of one kind are equal when their keys are.</summary>
    internal abstract class SharePointValueSuggestion : IAutoCompleteSuggestion
    {
        private readonly string m_key;

        protected SharePointValueSuggestion(string name, string detailedName, string key, object boundObject)
        {
            Name = name ?? string.Empty;
            DetailedName = detailedName ?? Name;
            m_key = key;
            BoundObject = boundObject;
        }

        public string Name { get; private set; }
        public string DetailedName { get; private set; }
        public object BoundObject { get; private set; }

        public int CompareTo(IAutoCompleteSuggestion obj)
        {
            if (obj == null)
                return 1;
            SharePointValueSuggestion other = obj as SharePointValueSuggestion;
            if (other == null || other.GetType() != GetType())
                return Name.CompareTo(obj.Name);
            if (other.m_key == m_key)
                return 0;
            int compare = Name.CompareTo(other.Name);
            if (compare == 0)
                compare = DetailedName.CompareTo(other.DetailedName);
            return compare != 0 ? compare : string.CompareOrdinal(m_key, other.m_key);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as IAutoCompleteSuggestion);
        }

        public bool Equals(IAutoCompleteSuggestion other)
        {
            return CompareTo(other) == 0;
        }
    }

    /// <summary>A choice of a choice column.</summary>
    internal class ChoiceValueSuggestion : SharePointValueSuggestion
    {
        public ChoiceValueSuggestion(string choice) : base(choice, choice, choice, choice)
        {
        }
    }

    /// <summary>A term, detailed with its path in the term set ("Parent>Term").</summary>
    internal class TaxonomyTermSuggestion : SharePointValueSuggestion
    {
        public TaxonomyTermSuggestion(SPTerm term) : base(term.Name, Path(term), term.Id.ToString(), term)
        {
        }

        private static string Path(SPTerm term)
        {
            return term.Parent == null ? term.Name : Path(term.Parent) + ">" + term.Name;
        }
    }

    /// <summary>An external item, named by its display field.</summary>
    internal class BcsExternalItemSuggestion : SharePointValueSuggestion
    {
        public BcsExternalItemSuggestion(SPExternalItem item, string sDisplayProperty) : base(item[sDisplayProperty], item[sDisplayProperty] + " (" + item.Identity + ")", item.BdcIdentity, item)
        {
        }
    }
}

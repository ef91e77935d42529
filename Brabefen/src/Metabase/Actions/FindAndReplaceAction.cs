using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase.Data;
using Brabefen.Metabase.Options;

namespace Brabefen.Metabase.Actions
{
    /// <summary>Replaces the find value by the replace value in one property of each target record.</summary>
    [Name("Find and Replace")]
    [TargetType(typeof(Record))]
    [TargetCardinality(Cardinality.OneOrMore)]
    public class FindAndReplaceAction : Brabefen.Actions.Action<FindAndReplaceOptions>
    {
        /// <summary>The operands the dialog offers, by their text.</summary>
        public static readonly Dictionary<string, PropertyFilterOperand> LegalOperands = new Dictionary<string, PropertyFilterOperand>
        {
            { "Contains", PropertyFilterOperand.Contains },
            { "Exact", PropertyFilterOperand.Exact },
            { "Starts with", PropertyFilterOperand.StartsWith },
            { "Ends with", PropertyFilterOperand.EndsWith }
        };

        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            FindAndReplaceOptions options = ActionOptions;
            foreach (object item in target)
            {
                if (CheckForAbort())
                    return;
                Record record = ((Node)item).GetRecord();
                PropertyDescriptor property = record == null ? null : record.GetProperties()[options.Property];
                if (property == null || property.IsReadOnly)
                    continue;
                string value = Convert.ToString(property.GetValue(record));
                string replaced = Replace(value ?? "", options);
                if (replaced != value)
                    property.SetValue(record, replaced);
            }
            if (target.Count > 0)
            {
                Record first = ((Node)target[0]).GetRecord();
                if (first != null)
                    first.ParentWorkspace.CommitChanges();
            }
        }

        /// <summary>The value with the find value replaced as the options say.</summary>
        public static string Replace(string value, FindAndReplaceOptions options)
        {
            string find = options.FindValue ?? "";
            string replace = options.ReplaceValue ?? "";
            if (options.IsXPathQuery)
            {
                XmlDocument doc = new XmlDocument();
                try { doc.LoadXml(value); }
                catch (XmlException) { return value; }
                XmlNodeList matches = doc.SelectNodes(find);
                if (matches.Count == 0)
                    return value;
                foreach (XmlNode match in matches)
                    match.InnerText = replace;
                return doc.OuterXml;
            }
            StringComparison comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            switch (options.FilterOperand)
            {
                case PropertyFilterOperand.Exact:
                    return string.Equals(value, find, comparison) ? replace : value;
                case PropertyFilterOperand.StartsWith:
                    return find.Length > 0 && value.StartsWith(find, comparison) ? replace + value.Substring(find.Length) : value;
                case PropertyFilterOperand.EndsWith:
                    return find.Length > 0 && value.EndsWith(find, comparison) ? value.Substring(0, value.Length - find.Length) + replace : value;
                default:
                    if (find.Length == 0)
                        return value;
                    RegexOptions regexOptions = (options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | (options.MultiLine ? RegexOptions.Multiline : RegexOptions.None);
                    return Regex.Replace(value, Regex.Escape(find), replace.Replace("$", "$$"), regexOptions);
            }
        }
    }
}

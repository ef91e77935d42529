using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase.Options;

namespace Brabefen.Metabase.Actions
{
    /// <summary>Finds content in a source property of each target record (text, regular expression or XPath) and writes it to a target property.</summary>
    [Name("Extract Content")]
    [TargetType(typeof(Record))]
    [TargetCardinality(Cardinality.OneOrMore)]
    public class ExtractContentAction : Brabefen.Actions.Action<ExtractContentOptions>
    {
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            ExtractContentOptions options = ActionOptions;
            Workspace workspace = null;
            foreach (object item in target)
            {
                if (CheckForAbort())
                    break;
                Record record = ((Node)item).GetRecord();
                if (record == null)
                    continue;
                workspace = record.ParentWorkspace;
                PropertyDescriptorCollection properties = record.GetProperties();
                PropertyDescriptor sourceProperty = properties[options.SourceProperty] ?? ((ExplorerNode)item).GetProperties()[options.SourceProperty];
                PropertyDescriptor targetProperty = properties[options.TargetProperty];
                if (sourceProperty == null || targetProperty == null)
                    continue;
                object value = sourceProperty.GetValue(sourceProperty is RecordPropertyDescriptor ? record : item);
                targetProperty.SetValue(record, Extract(value == null ? "" : value.ToString(), options));
            }
            if (workspace != null)
                workspace.CommitChanges();
        }

        /// <summary>What the options find in the text: the matches joined by the separator, or null for none.</summary>
        public static string Extract(string text, ExtractContentOptions options)
        {
            string expression = options.SearchExpression ?? "";
            List<string> found = new List<string>();
            switch (options.Logic)
            {
                case ExtractContentOptions.SearchLogic.RegularExpression:
                    RegexOptions regexOptions = options.Multiline ? RegexOptions.Multiline : RegexOptions.None;
                    found.AddRange(Regex.Matches(text, expression, regexOptions).Cast<Match>().Select(m => m.Groups.Count > 1 ? m.Groups[1].Value : m.Value));
                    break;
                case ExtractContentOptions.SearchLogic.XPath:
                case ExtractContentOptions.SearchLogic.Custom:
                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                    try { doc.LoadXml(text); }
                    catch (XmlException) { return null; }
                    foreach (XmlNode node in doc.SelectNodes(expression))
                        found.Add(options.Detail == ExtractContentOptions.ReturnDetail.ContentOnly ? node.InnerText : node.OuterXml);
                    if (options.Format == ExtractContentOptions.ReturnFormat.FirstMatch && found.Count > 1)
                        found.RemoveRange(1, found.Count - 1);
                    break;
                default:
                    StringComparison comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    int index = expression.Length == 0 ? -1 : text.IndexOf(expression, comparison);
                    if (index >= 0)
                        found.Add(text.Substring(index, expression.Length));
                    break;
            }
            return found.Count == 0 ? null : string.Join(options.Separator ?? "", found);
        }
    }
}

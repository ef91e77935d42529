using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase.Options;

namespace Brabefen.Metabase.Actions
{
    /// <summary>Writes into the target column of each record the different non-empty values of the source columns, in their order.</summary>
    [Name("Merge Duplicate Columns")]
    [TargetType(typeof(Record))]
    [TargetCardinality(Cardinality.OneOrMore)]
    public class MergeDuplicateColumnsAction : Brabefen.Actions.Action<MergeDuplicateColumnsOptions>
    {
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            MergeDuplicateColumnsOptions options = ActionOptions;
            Workspace workspace = null;
            foreach (object item in target)
            {
                if (CheckForAbort())
                    break;
                Record record = ((Node)item).GetRecord();
                if (record == null)
                    continue;
                workspace = record.ParentWorkspace;
                PropertyDescriptor targetProperty = record.GetProperties()[options.TargetProperty];
                if (targetProperty == null)
                    continue;
                PropertyDescriptorCollection sourceProperties = ((ExplorerNode)item).GetProperties();
                List<string> values = new List<string>();
                foreach (string name in options.SourceProperties)
                {
                    PropertyDescriptor property = record.GetProperties()[name] ?? sourceProperties[name];
                    object value = property == null ? null : property.GetValue(property is RecordPropertyDescriptor ? record : item);
                    string text = value == null ? "" : value.ToString();
                    if (text.Length > 0 && !values.Contains(text, StringComparer.OrdinalIgnoreCase))
                        values.Add(text);
                }
                targetProperty.SetValue(record, values.Count == 0 ? null : string.Join(options.Separator ?? "", values));
            }
            if (workspace != null)
                workspace.CommitChanges();
        }
    }
}

using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.Actions;
using Brabefen.Metabase.DataTypes;
using Brabefen.Metabase.Options;
using Brabefen.Website.Browser.XHtml;

namespace Brabefen.Website.Actions
{
    /// <summary>Extracts content of web documents into a column; runs on a worker thread and keeps its settings.</summary>
    [UsesStickySettings(true)]
    [RunAsync(true)]
    [LaunchAsJob(true)]
    public abstract class ExtractContentWebsitesAction : ExtractContentAction
    {
        public bool UseStickySettings
        {
            get
            {
                UsesStickySettingsAttribute attribute = (UsesStickySettingsAttribute)Attribute.GetCustomAttribute(GetType(), typeof(UsesStickySettingsAttribute));
                return attribute != null && attribute.UsesStickySettings;
            }
        }

        /// <summary>Runs the action on a background thread and returns at once.</summary>
        public Thread RunAsync(IXMLAbleList source, IXMLAbleList target)
        {
            Thread thread = new Thread(() => Run(source, target)) { IsBackground = true, Name = GetType().Name };
            thread.Start();
            return thread;
        }
    }

    /// <summary>Extracts from each record's page: a Url value is fetched and read as XHTML, a stored text is read as it is.</summary>
    [Name("Extract Content From URL")]
    [TargetType(typeof(Record))]
    [TargetCardinality(Cardinality.OneOrMore)]
    public class ExtractContentFromUrlAction : ExtractContentWebsitesAction
    {
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            ExtractContentOptions options = ActionOptions;
            LogItem log = new LogItem("Extract Content", options.TargetProperty, options.SourceProperty, options.TargetProperty, ActionOperationStatus.Started);
            FireOperationStarted(log);
            Workspace workspace = null;
            int extracted = 0;
            foreach (Record record in target.Cast<object>().Select(item => ((Node)item).GetRecord()).Where(r => r != null))
            {
                if (CheckForAbort())
                    break;
                workspace = record.ParentWorkspace;
                PropertyDescriptorCollection properties = record.GetProperties();
                PropertyDescriptor sourceProperty = properties[options.SourceProperty], targetProperty = properties[options.TargetProperty];
                if (sourceProperty == null || targetProperty == null)
                    continue;
                object value = sourceProperty.GetValue(record);
                string text = value is Url ? XHtmlFunctions.Url2XHtml(((Url)value).AbsoluteUrl) : value is TextMoniker ? ((TextMoniker)value).GetFullText() : Convert.ToString(value);
                string content = Extract(text ?? "", options);
                targetProperty.SetValue(record, targetProperty.PropertyType == typeof(TextMoniker) ? (object)new TextMoniker(content) : content);
                extracted++;
                log.Information = "Extracted content of " + extracted + " items.";
                FireOperationUpdated(log);
            }
            if (workspace != null)
                workspace.CommitChanges();
            log.Status = ActionOperationStatus.Completed;
            FireOperationFinished(log);
        }
    }
}

using System;
using System.Linq;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.SharePoint.Options.Migration;

namespace Brabefen.SharePoint.Actions.Migration
{
    /// <summary>
    /// Pastes whole folders or lists (source) into a list or folder (target): their items go through
    /// PasteListItemAction with these options, and its operations are reported as this action's.
    /// </summary>
    public class PasteFolderAction : PasteContainerAction<PasteFolderOptions>
    {
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            SPFolder targetFolder = target[0] as SPFolder;
            if (targetFolder == null)
                throw new ArgumentException("The target must be a SharePoint list or folder.");
            foreach (SPFolder folder in source.OfType<SPFolder>())
                PasteItems(folder, targetFolder, ActionOptions);
        }
    }

    public class PasteListAction : PasteContainerAction<PasteListOptions>
    {
        /// <summary>Each source list goes into the target site's list of the same title (or into the target list itself).</summary>
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            foreach (SPList list in source.OfType<SPList>())
                PasteItems(list, TargetList(target[0], list), ActionOptions);
        }
    }

    public class PasteSiteAction : PasteContainerAction<PasteSiteOptions>
    {
        /// <summary>Each list of the source site goes into the target site's list of the same title.</summary>
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            PasteSites(source, target, ActionOptions);
        }
    }

    public class PasteSiteContentAction : PasteContainerAction<PasteSiteOptions>
    {
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            PasteSites(source, target, ActionOptions);
        }
    }

    public class PasteSiteCollectionAction : PasteContainerAction<PasteSiteCollectionOptions>
    {
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            PasteSites(source, target, ActionOptions);
        }
    }

    public abstract class PasteContainerAction<T> : PasteAction<T> where T : PasteListItemOptions
    {
        protected void PasteSites(IXMLAbleList source, IXMLAbleList target, PasteListOptions options)
        {
            foreach (SPWeb web in source.OfType<SPWeb>())
                foreach (SPList list in web.Lists)
                    PasteItems(list, TargetList(target[0], list), options);
        }

        protected static SPFolder TargetList(object target, SPList sourceList)
        {
            SPWeb web = target as SPWeb;
            if (web != null)
                return web.Lists[sourceList.Name];
            SPFolder folder = target as SPFolder;
            if (folder == null)
                throw new ArgumentException("The target must be a SharePoint site, list or folder.");
            return folder;
        }

        protected void PasteItems(SPFolder source, SPFolder target, PasteListItemOptions options)
        {
            if (options is PasteFolderOptions && !((PasteFolderOptions)options).CopyListItems)
                return;
            PasteListItemAction items = new PasteListItemAction { ActionOptions = options };
            items.OperationStarted += FireOperationStarted;
            items.OperationFinished += FireOperationFinished;
            items.Run(new NodeCollection(source.Items), new NodeCollection { target });
        }
    }
}

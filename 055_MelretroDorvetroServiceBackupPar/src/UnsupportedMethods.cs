/*
 * Reaches non-public SharePoint and ASP.NET members through reflection to reserve list item ids,
 * force list item updates with a chosen id, rebuild web part transformers, read a view's toolbar
 * node, test field values, resolve control adapters and log web parts that failed to load. Several
 * members swallow failures instead of throwing, so callers mostly learn of trouble from a false
 * return or a logged warning. The current site and web come from the shared
 * SPDisposableObjectWrapper instance. Two MethodInfo lookups and the ForceListItemId setting are
 * cached in static fields on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Reflection;
using System.Xml;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using System.Configuration;
using Microsoft.SharePoint.Deployment;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;






namespace Melretro.Dorvetro.Service.Backup.Partial
{
    static class UnsupportedMethods
    {
        /// <summary>
        /// Filled by FieldHasValue from the runtime type of the first item it is given, then reused
        /// for every later call.
        /// </summary>
        private static MethodInfo cachedFieldHasValue;
        /// <summary>
        /// Filled by PreResolveControlAdapter on first use and reused afterwards.
        /// </summary>
        private static MethodInfo cachedResolveAdapter;

        /// <summary>
        /// Builds an import object manager, gives it the current site and default import settings,
        /// then calls its FindListItemAndReserveId for the given list and ordinal id in the current
        /// web.
        /// </summary>
        internal static void ReserveListItemOrdinalId(Guid listGuid, int listItemOrdinalId)
        {
            Type importObjectManagerType = Type.GetType("Microsoft.SharePoint.Deployment.ImportObjectManager, Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
            // When the type cannot be loaded, the method returns without doing anything.
            if (importObjectManagerType != null)
            {

                object importObjectManager = importObjectManagerType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(null);

                // The site field is declared on the base type, so it is looked up there rather
                // than on importObjectManagerType itself.
                FieldInfo field = importObjectManagerType.BaseType.GetField("m_site", (BindingFlags.Instance | BindingFlags.NonPublic));
                field.SetValue(importObjectManager, SPDisposableObjectWrapper.Instance.SPSite);

                field = importObjectManagerType.GetField("m_importSettings", (BindingFlags.Instance | BindingFlags.NonPublic));
                field.SetValue(importObjectManager, new SPImportSettings());

                MethodInfo method = importObjectManagerType.GetMethod("FindListItemAndReserveId", (BindingFlags.Instance | BindingFlags.Public));
                // Eleven arguments in the order the internal method takes them: the list guid, an
                // empty guid, the current web id, the ordinal id, then fixed flags, an empty
                // string, another empty guid and a zero.
                object[] args = new object[] { listGuid, Guid.Empty, SPDisposableObjectWrapper.Instance.SPWeb.ID, listItemOrdinalId, true, false, string.Empty, (Guid)System.Guid.Empty, false, 0, false };
                method.Invoke(importObjectManager, args);
            }
        }

        /// <summary>
        /// Returns true only when an UpdateInternal call succeeded. False covers both an item that
        /// needed no work-around and every attempt failing.
        /// </summary>
        internal static bool ListItemUpdateInternal(SPListItem item, bool bSystem, bool bPreserveItemVersion, Guid newGuidOnAdd, bool bMigration, bool bPublish, bool bNoVersion, bool bCheckOut, bool bCheckin, bool suppressAfterEvents, int listItemOrdinalId)
        {

            // If the unique id can be read, the item is fine and needs no work-around.
            try
            {
                item.UniqueId.ToString();
                return false;
            }
            catch { /* Try recreate hashcode */ }
            
            // The setting is read once per process. Only the exact string "false" turns the
            // work-around off, so a missing setting or a value such as "False" leaves it on.
            if (!forceListItemId.HasValue)
            {
                if (ConfigurationManager.AppSettings["ForceListItemId"] == "false")
                {
                    forceListItemId = false;
                }
                else
                {
                    forceListItemId = true;
        }
            }

            if (!forceListItemId.Value)
                return false;

            //Always force bMigration to true because we want to preserve fields ID in the UpdateInternal method call (Specially for "Lookup" fields)
            bMigration = true;

            // Set the ID in SPListItem as this is used by SPDeployment importlistitem (mostly lookuplists)
            try
            {
                // An ordinal id of 0 means there is no id to set. Failures here are ignored so
                // that the update below is still tried.
                if (listItemOrdinalId != 0)
                {
                    SetIDForMigration(item, listItemOrdinalId);
                }
            }

            catch
            {
                /* Cannot set the id, propagate original exception */
            }

            MethodInfo mi = null;

            try
            {
                object[] args = new object[] { bSystem, bPreserveItemVersion, newGuidOnAdd, bMigration, bPublish, bNoVersion, bCheckOut, bCheckin, suppressAfterEvents };

                // The parameter types come from the runtime types of the boxed arguments, so the
                // lookup matches an overload taking bool, bool, Guid and then six bools.
                Type[] argsTypes = new Type[args.Length];
                int i = 0;
                foreach (var arg in args)
                {
                    argsTypes[i++] = (arg).GetType();
                }

                mi = item.GetType().GetMethod("UpdateInternal", (BindingFlags.NonPublic | BindingFlags.Instance), null, argsTypes, null);                   

                mi.Invoke(item, args);

                return true;
            }
            catch { /* Try later version */ }

            // mi is non-null here only when the lookup succeeded but the first invoke threw. In
            // that case the same method is retried with an empty guid in place of newGuidOnAdd.
            if (mi != null)
            {
                try
                {
                    //Always force bMigration to true because "bMigration" need to be as TRUE for preserve Field IDs in lookup fields
                    object[] args = new object[] { bSystem, bPreserveItemVersion, Guid.Empty, bMigration, bPublish, bNoVersion, bCheckOut, bCheckin, suppressAfterEvents };
                    mi.Invoke(item, args);
                    return true;
                }
                catch { }
            }

            // Try hiding the ListItemOrdinalId and hope for the best
            try
            {
                // Resets the migration id to 0 before reporting failure; errors from this reset
                // are ignored.
                SetIDForMigration(item, 0);
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Looks the method up by name alone, without parameter types, and calls it with the single
        /// id.
        /// </summary>
        internal static void SetIDForMigration(SPListItem item, int id)
        {
            MethodInfo mi = item.GetType().GetMethod("SetIDForMigration", (BindingFlags.NonPublic | BindingFlags.Instance));
            object[] args = new object[] { id };
            mi.Invoke(item, args);
        }

        /// <summary>
        /// Creates the transformer from its stored assembly-qualified type name, then restores its
        /// saved configuration state through the non-public LoadConfigurationState.
        /// </summary>
        internal static WebPartTransformer CreateAndConfigureWebPartTransformer(InternalPBWebPartConnection pbConnection)
        {
            WebPartTransformer wpTransformer = null;

            wpTransformer = (WebPartTransformer)Activator.CreateInstance(Type.GetType(pbConnection.Transformer.AssemblyQualifiedTypeName));

            MethodInfo method = wpTransformer.GetType().GetMethod("LoadConfigurationState", (BindingFlags.Instance | BindingFlags.NonPublic));
            method.Invoke(wpTransformer, new object[] { pbConnection.Transformer.ConfigurationState });

            return wpTransformer;
        }

        /// <summary>
        /// Asks the view for its internal XML node named Toolbar and casts the result to XmlNode.
        /// </summary>
        internal static XmlNode GetToolbarNodeFromViewXmlDom(SPView view)
        {
            MethodInfo method = view.GetType().GetMethod("GetNodeFromXmlDom", (BindingFlags.NonPublic | BindingFlags.Instance));
            return (XmlNode)method.Invoke(view, new object[] { "Toolbar" });
        }

        internal static bool FieldHasValue(SPListItem item, string internalName, SPField field)
        {
            // Cache the method lookup for performance reasons, which was witnessed to be HUGELY EXPENSIVE
            if (UnsupportedMethods.cachedFieldHasValue == null)
                cachedFieldHasValue = item.GetType().GetMethod("FieldHasValue", (BindingFlags.NonPublic | BindingFlags.Instance), null, new Type[] { typeof(String), typeof(SPField) }, null);

            // The cached method is invoked on whatever item is passed, with the field's internal
            // name and the field object.
            return (bool)cachedFieldHasValue.Invoke(item, new object[] { internalName, field });
        }

        internal static void PreResolveControlAdapter(Control c)
        {
            // Cache the MethodInfo instance for performance reasons.
            if (UnsupportedMethods.cachedResolveAdapter == null)
                cachedResolveAdapter = typeof(Control).GetMethod("ResolveAdapter", (BindingFlags.NonPublic | BindingFlags.Instance));

            // Any exception from resolving the adapter is swallowed, so callers get no sign that
            // it failed.
            try
            {
                cachedResolveAdapter.Invoke(c, null);
            }
            catch { }
        }

        /// <summary>
        /// Null until ListItemUpdateInternal first reads the ForceListItemId app setting.
        /// </summary>
        private static bool? forceListItemId = null;

        /// <summary>
        /// Logs an error webpart.
        /// </summary>
        /// <param name="wp">The webpart object.</param>
        /// <param name="spFile">The spFile object.</param>
        /// <param name="operationMessages">A collection of warning messages.</param>
        /// <param name="raiseWarning">true to raise warning, false o/w.</param>
        internal static void LogErrorWebPart(WebPart wp, SPFile spFile, IList<OperationMessage> operationMessages, bool raiseWarning)
        {
            Exception ex = null;
            string typename = "(unknown)";

            Type wpType = wp.GetType();

            // Both private fields are read inside one try. If _exception reads but _type is
            // missing, ex is kept and typename stays "(unknown)". If _exception is missing, ex
            // stays null and the 1300107 branch is taken.
            try
            {
                FieldInfo exField = wpType.GetField("_exception", (BindingFlags.NonPublic | BindingFlags.Instance));
                FieldInfo typeField = wpType.GetField("_type", (BindingFlags.NonPublic | BindingFlags.Instance));
                ex = (Exception)exField.GetValue(wp);
                Type type = (Type)typeField.GetValue(wp);
                typename = type.Name;
            }
            catch { /* No real need to handle this error, as this logging is not critical */ }

            // The message with code 1300106 carries the exception text and the type name, while
            // 1300107 reports only the web part, web, file and machine.
            if (ex != null)
            {
                string message = string.Format(ErrorMessages._1300106,
                                                wp.UniqueID,
                                                SPDisposableObjectWrapper.Instance.SPWeb.Url,
                                                spFile.Url,
                                                Environment.MachineName,
                                                ex.Message,
                                                typename);

                Logger.Instance.Warn(message, ex);
                // The warning is always logged. raiseWarning only decides whether the same message
                // is also handed back through operationMessages.
                if (raiseWarning)
                    operationMessages.Add(new OperationMessage(1300106, message, OperationMessageLevel.Warning));
            }
            else
            {
                string message = string.Format(ErrorMessages._1300107,
                                                wp.UniqueID,
                                                SPDisposableObjectWrapper.Instance.SPWeb.Url,
                                                spFile.Url,
                                                Environment.MachineName);

                Logger.Instance.Warn(message);
                if (raiseWarning)
                    operationMessages.Add(new OperationMessage(1300107, message, OperationMessageLevel.Warning));
            }
        }
    }
}

/*
 * Entry point for granular restore requests. A singleton engine sets the executing assembly and
 * web mode in ApplicationData under elevated privileges when it is first used, and it exposes the
 * shared backup error handler. It passes every non-instant restore model to PasteSpObjectOptions.
 * Restore progress is shared through the static CdbRestoreProgress.progress field, which
 * PasteSpObjectOptions resets and then updates after each source tree. A failed request is logged
 * to both loggers, recorded as an error message and then rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.Encryption;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Log;
using Brabefen;
using Brabefen.SharePoint.Actions.Migration;
using Brabefen.SharePoint.Options.Migration;
using Brabefen.SharePoint;
using Brabefen.Core;
using Brabefen.DataStructures.Generic;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Actions;
using Brabefen.SharePoint.Adapters.OM;
using Brabefen.Explorer;
using Brabefen.SharePoint.Options;
using Brabefen.Jobs;
using Brabefen.Logger;
using Node = Brabefen.Explorer.Node;

using System.Reflection;
using Microsoft.SharePoint;
using Brabefen.DataTransformation;
using Melretro.Dorvetro.Framework.ContentDB;
using Melretro.Dorvetro.Shared.Exceptions;
using Melretro.Dorvetro.Shared.Filters;
using Brabefen.SharePoint.Actions.DataTransformation;
using Melretro.Dorvetro.Shared.Service.Backup;
using Log = Melretro.Dorvetro.Shared.Logger;
using Melretro.Dorvetro.Shared.Utils;
using Brabefen.Permissions;
using Brabefen.Actions;
using Melretro.Dorvetro.Framework.Restore;
using Microsoft.SharePoint.Administration;
using Brabefen.SharePoint.Adapters.UnattachedDb;
using Brabefen.SharePoint.Adapters.Explorer;
using Melretro.Dorvetro.Framework.Service;

namespace Melretro.Dorvetro.Framework.Restore
{
    public static class CdbRestoreProgress
    {
        /// <summary>
        /// Written only by PasteSpObjectOptions.Execute. It is reset to 0 at the start of a request
        /// and set to the rounded-down percentage after each tree. When the last tree finishes, the
        /// computed value is exactly 100, and that case also stores 0.
        /// </summary>
        public static int progress = 0;
    }

    public class SPRestoreEngine
    {
        /// <summary>
        /// Eagerly created, so the elevated ApplicationData setup in the private constructor runs
        /// once, when the type is first touched.
        /// </summary>
        private static readonly SPRestoreEngine instance = new SPRestoreEngine();

        private SPRestoreEngine()
        {
            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    ApplicationData.MainAssembly = Assembly.GetExecutingAssembly();
                    ApplicationData.IsWeb = true;
                });
        }

        public static SPRestoreEngine Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Error Handler object
        /// </summary>
        public PBErrorHandler ErrorHandler
        {
            get
            {
                return SPException.SPBackupErrorHandler.Instance;
            }
        }
        
        /// <summary>
        /// Save a restore request
        /// </summary>
        /// <param name="restoreModel">Restore operation model</param>
        /// <param name="operationMessages">OperationMessage messages for job warnings</param>
        public void SaveRestoreRequest(BasicRestoreModel restoreModel, List<OperationMessage> operationMessages)
        {
            // A null model and an instant restore both return silently. Only the other restore
            // types reach the paste pipeline.
            if (restoreModel == null || restoreModel.Type == CdbRestoreType.InstantRestore)
                return;
            try
            {
                PasteSpObjectOptions.Instance.Execute(restoreModel, operationMessages);
            }
            catch (Exception ex)
            {
                Log.Instance.Error("An error ocurred when the granular restore was performed",ex);
                Brabefen.Logger.Warning.Write("An error ocurred when the granular restore was performed", ex);
                // The error is added to the caller's message list before the exception propagates,
                // so the job warnings still contain it.
                operationMessages.Add(new OperationMessage(0, ex.Message, OperationMessageLevel.Error));
                throw ex;
            }
        }
    }

}

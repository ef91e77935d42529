using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;

namespace Brabefen.ContentAnalysis.FileParser.Unity
{
    /// <summary>
    /// The Unity Extensions
    /// </summary>
    public static class UnityExtensions
    {
        /// <summary>
        /// The unity container extension method. 
        /// This method resolves the key with the given parameters. If it fails, the error is logged and default is returned.
        /// </summary>
        /// <typeparam name="T">
        /// The type to resolve.
        /// </typeparam>
        /// <param name="container">
        /// The unity container.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The <see cref="T"/>.
        /// </returns>
        /// <param name="noOfWordsPerParagraph"></param>
        /// <param name="overLappingWordsInParagraph"></param>
        /// <param name="logger"></param>
        /// <param name="storageProvider"></param>
        public static T TryResolve<T>(this IUnityContainer container, string value, int noOfWordsPerParagraph, int overLappingWordsInParagraph, ITraceEventProvider logger,
        IFileStorageProvider storageProvider)
            where T : class
        {
            try
            {
                return container.Resolve<T>(value,
                new ParameterOverrides
                    {
                        {"noOfWordsPerParagraph", noOfWordsPerParagraph},
                        {"overLappingWordsInParagraph", overLappingWordsInParagraph},
                        {"logger", logger},
                        {"storageProvider", storageProvider},
                    });
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.TraceError(new Exception(
                    string.Format("Error while resolving parser unity for file type {0}.", value), ex));
                }

                return default(T);
            }
        }
    }
}

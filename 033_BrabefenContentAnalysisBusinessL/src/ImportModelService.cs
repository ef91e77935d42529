using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Data.Import;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    /// <summary>
    ///     Imports a model version exported by <see cref="ExportModelService.ExportAllData"/>: the files its manifest names are
    ///     bulk copied into the staging tables, which are then merged into the model tables.
    /// </summary>
    public class ImportModelService
    {
        /// <summary>
        ///     Gets the model version in use
        /// </summary>
        public int GetModelVersion()
        {
            return new ModelData().GetModelVersionNumber();
        }

        /// <summary>
        ///     Imports every part of the manifest, then merges the staging tables while the servers are paused
        /// </summary>
        public void ImportAllData(XElement manifestElement, string defaultTenant, IServer server, IServerActivity serverActivity)
        {
            var modelVersionNumber = manifestElement.Attribute("Version")?.Value.ConvertToInt32() ?? 0;
            var importData = new ImportData();
            importData.CreateStagingTables();
            try
            {
                using (var importManager = new BulkCopyManager())
                {
                    importManager.InitializeTransaction();
                    foreach (var import in GetImports(manifestElement))
                    {
                        import.ModelVersionNumber = modelVersionNumber;
                        import.ImportManager = importManager;
                        import.DefaultTenant = defaultTenant;
                        import.ServerActivity = serverActivity;
                        import.Import();
                    }

                    importManager.CommitTranscation();
                }

                new MergeImportData().MergeData(server, serverActivity);
            }
            finally
            {
                importData.DropStagingTables();
            }
        }

        private static IEnumerable<IImport> GetImports(XElement manifestElement)
        {
            var parts = new List<KeyValuePair<XElement, IImport>>
            {
                Part(manifestElement.GetChildNode("ModelType"), new ModelTypeImport()),
                Part(manifestElement.GetChildNode("Models"), new ModelImport()),
                Part(manifestElement.GetChildNode("Questions")?.GetChildNode("SubQuestion"), new QuestionImport()),
                Part(manifestElement.GetChildNode("Questions")?.GetChildNode("SubQuestionTenant"), new QuestionTenantImport()),
                Part(manifestElement.GetChildNode("Replacements"), new ReplacementImport()),
                Part(manifestElement.GetChildNode("WordToVector"), new NNWordToVectorImport())
            };

            foreach (var model in manifestElement.Elements("Model"))
            {
                ModelTypes modelType;
                if (!System.Enum.TryParse(model.Attribute("Type")?.Value, out modelType))
                {
                    continue;
                }

                IImport import = modelType == ModelTypes.FA ? new FAImport()
                    : modelType == ModelTypes.HMM ? new HMMImport()
                    : modelType == ModelTypes.NN ? new NNImport()
                    : modelType == ModelTypes.Regex ? (IImport)new RegexImport() : null;
                if (import != null)
                {
                    import.ModelType = modelType;
                    parts.Add(Part(model, import));
                }
            }

            return parts.Where(p => p.Key != null).Select(p =>
            {
                p.Value.DataElement = p.Key;
                return p.Value;
            });
        }

        private static KeyValuePair<XElement, IImport> Part(XElement element, IImport import)
        {
            return new KeyValuePair<XElement, IImport>(element, import);
        }
    }
}

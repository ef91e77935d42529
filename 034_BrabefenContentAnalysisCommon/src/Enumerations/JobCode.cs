/*
 * Codes for the kinds of job, numbered explicitly from 1 to 15 so that each value stays fixed
 * whatever order the members are in.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum JobCode
    {
        FileFolderUpload = 1,
        /// <summary>
        /// The training codes come in complete and differential pairs for FA, HMM and NN.
        /// </summary>
        TrainFAComplete = 2,
        TrainHMMComplete = 3,
        TrainNNComplete = 4,
        TrainFADifferential = 5,
        TrainHMMDifferential = 6,
        TrainNNDifferential = 7,
        FileAnalysis = 8,
        MaintenanceJob = 9,
        ExportModels = 10,
        ImportModels = 11,
        BatchUpload = 12,
        CorpusDirectoryUpload = 13,
        CorpusFileUpload = 14,
        DiscoverManifest = 15
    }
}

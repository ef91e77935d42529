/*
 * Model training stages in order, numbered 1 to 8, with EpochCompleted placed between
 * TrainingInprogress and TrainingCompleted.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum ModelTrainingStage
    {
        Started = 1,
        InitializationCompleted = 2,
        TrainingInprogress = 3,
        EpochCompleted = 4,
        TrainingCompleted = 5,
        TestingInprogress = 6,
        TestingCompleted = 7,
        Completed = 8
    }
}

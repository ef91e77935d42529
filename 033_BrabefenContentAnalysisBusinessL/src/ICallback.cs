namespace Brabefen.ContentAnalysis.BusinessLogic
{
    /// <summary>
    /// Receives the progress messages of a workbench file upload
    /// </summary>
    public interface ICallback
    {
        void ShowProgress(string message);
    }
}

using System.Xml.Linq;

namespace Brabefen.ContentAnalysis.Data.Export
{
    public  interface IExport
    {
        /// <summary>
        /// Model Type to specify which model needs to be exported
        /// </summary>
        Common.Enumerations.ModelTypes ModelType { get; set; }

        /// <summary>
        /// Model Version Number to specify which model verson needs to be exported
        /// </summary>
        int ModelVersionNumber { get; set; }

        /// <summary>
        /// This function creates the xml element containing the list of file names of data that has been exported 
        /// </summary>
        XElement Export();
       
    }
}

using System.Xml.Linq;

namespace Brabefen.ContentAnalysis.Data.Import
{
    public interface IImport
    {
        /// <summary>
        /// Model Type to specify which model needs to be imported
        /// </summary>
        Common.Enumerations.ModelTypes ModelType { get; set; }

        /// <summary>
        /// Model Version Number to specify which model verson needs to be imported
        /// </summary>
        int ModelVersionNumber { get; set; }

        /// <summary>
        /// Gets or sets the manager used to bulk copy the imported data.
        /// </summary>
        BulkCopyManager ImportManager { get; set; }

        /// <summary>
        /// Gets or sets the data element used for import.
        /// </summary>
        /// <value>
        /// The data element.
        /// </value>
        XElement DataElement { get; set; }

        /// <summary>
        /// Gets or sets the default tenant.
        /// </summary>
        string DefaultTenant { get; set; }

        /// <summary>
        /// Gets or sets the server activity.
        /// </summary>
        Common.Interfaces.IServerActivity ServerActivity { get; set; }

        /// <summary>
        /// Import method reads the data elements and from the csv files and import data into database
        /// </summary>
         bool Import();

    }
}

using System.Data;
using System.IO;
using Aspose.Cells;

namespace Brabefen.ContentAnalysis.Utility
{
    public class ExcelParser
    {
        /// <summary>
        /// Allow merged column while reading
        /// </summary>
        public bool IsAllowMergeColumnRead { get; set; }

        /// <summary>
        /// Constructor with default parameters
        /// </summary>
        public ExcelParser()
            :this(true)
        {

        }

        /// <summary>
        /// Constructor with allowMergeColumnRead parameter, set Aspose licence
        /// </summary>
        /// <param name="allowMergeColumnRead">is allow merged column while reading</param>
        public ExcelParser(bool allowMergeColumnRead)
        {
            //Set Aspose licence
            IsAllowMergeColumnRead = allowMergeColumnRead;
            var objLicense = new License();  //Create a license object
            objLicense.SetLicense("Aspose.Total.lic");
        }

        /// <summary>
        /// Convert .xls fie to datatable
        /// </summary>
        /// <param name="fileStream">input file stream</param>
        /// <returns></returns>
        public DataTable ParseFile(Stream fileStream)
        {
            return ReadExcelFile(fileStream);
        }

        /// <summary>
        /// Read the first worksheet of an Excel file into a data table.
        /// Merged columns are read only when allowed.
        /// </summary>
        /// <param name="fileStream"></param>
        /// <returns></returns>
        private DataTable ReadExcelFile(Stream fileStream)
        {
            Workbook workbook = new Workbook(fileStream);

            // Assuming we have only 1 worksheet
            if (workbook == null)
            {
                return null;
            }

            Worksheet worksheet = workbook.Worksheets[0];

            if (worksheet.Cells == null)
            {
                return null;
            }

            if (!IsAllowMergeColumnRead && worksheet.Cells.MergedCells.Count > 0)
            {
                return null;
            }

            var maxRow = worksheet.Cells.MaxRow;
            var maxColumn = worksheet.Cells.Columns.Count;

            //Specify the 'ExportTableOptions' as follows to allow data exporting as string type 
            ExportTableOptions exportopt = new ExportTableOptions();

            exportopt.ExportAsString = true;

            //Export visible rows only, using the first row as column names
            exportopt.PlotVisibleRows = true;
            exportopt.ExportColumnName = true;

            return worksheet.Cells.ExportDataTable(0, 0, maxRow + 1, maxColumn, exportopt);
        }
    }
}

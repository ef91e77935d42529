using Aspose.Cells;
using Aspose.Cells.Pivot;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public class ExcelParser : ParserBase
    {
        private readonly ITraceEventProvider _logger;
        private readonly List<string> paragraphList = new List<string>();

        public ExcelParser(ITraceEventProvider logger)
        {
            AsposeLicenseCache.SetLicense<License>();
            _logger = logger;
        }

        public override void ParseFile(Stream fileStream)
        {
            try
            {
                ReadExcelFile(fileStream);
                FileInformation.ListOfParagraphs = paragraphList;
            }
            catch (CellsException ex) when (ex.Code == ExceptionType.IncorrectPassword)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
                IsPasswordProtected = true;
            }
            catch (Exception ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
            }
        }

        private void ReadExcelFile(Stream fileStream)
        {
            using (Workbook workBook = new Workbook(fileStream))
            {
                GetSheets(workBook.Worksheets);
            }
        }

        private void GetSheets(WorksheetCollection workSheetCollection)
        {
            if (workSheetCollection.Count == 0)
            {
                _logger.TraceError(new Exception("Worksheets count is zero."));
                return;
            }
            foreach (Worksheet workSheet in workSheetCollection)
            {
                ClearWorkSheetWithPivotTable(workSheet);
                workSheet.IsRowColumnHeadersVisible = true;
                Cells cells = workSheet.Cells;
                // reads the first row as a collections of column names aka Header keys
                List<string> headers = GetSheetData(0, cells, null);

                for (int rowCount = 1; rowCount <= cells.MaxRow; rowCount++)
                {
                    var lines = GetSheetData(rowCount, cells, headers);
                    paragraphList.AddRange(lines);

                    FileInformation.ListOfBytes.AddRange(lines
                        .SelectMany(s => Encoding.UTF8.GetBytes(s + " "))
                        .ToList());
                }
            }

            if (FileInformation.ListOfBytes.Count > 0)
                FileInformation.ListOfBytes.RemoveAt(FileInformation.ListOfBytes.Count - 1);
        }

        private void ClearWorkSheetWithPivotTable(Worksheet workSheet)
        {
            foreach (PivotTable pivotTable in workSheet.PivotTables)
            {
                pivotTable.ClearData();
            }
            workSheet.Cells.DeleteBlankColumns();
            workSheet.Cells.DeleteBlankRows();
        }

        private List<string> GetSheetData(int rowCount, Cells cells, List<string> headerName)
        {
            // stores a collection of column/cell values AKA Rows
            List<string> rowLines = new List<string>();
            var rowStr = new StringBuilder();
            for (int columnCount = 0; columnCount <= cells.MaxColumn; columnCount++) // for each column of the row
            {
                Cell cell = cells[rowCount, columnCount];
                string cellValue = string.Empty;
                if (cell.IsMerged)
                {
                    string mergedCellValue = (((object[,])cell.GetMergedRange().Value)[0, 0]).ConvertToString();
                    if (!string.IsNullOrEmpty(mergedCellValue))
                    {
                        cellValue = mergedCellValue.Trim();
                    }
                }
                else
                {
                    cellValue = cell.Value.ConvertToString().Trim();
                }
                // ONLY FOR THE FIRST ROW, CONTAINING THE COLUMN NAMES AKA THE "HEADERS"
                if (headerName == null && string.IsNullOrWhiteSpace(cellValue))
                {
                    cellValue = $"Column{columnCount}";
                }
                if (!string.IsNullOrWhiteSpace(cellValue))
                {
                    // reset cellValue after potentially changing it above
                    // if headerName is null it means this is the first row, containing the columns names, saving these as "headers"
                    cellValue = (headerName is null) ? cellValue : headerName[columnCount].Trim() + " - " + cellValue.Trim();
                    if (headerName is null)
                    {
                        rowLines.Add(cellValue);
                    }
                    else
                    {
                        // if headerName is not null, it is not the first row, so just add the current cell "value" to the string
                        rowStr.AppendLine(cellValue);
                    }
                }
            }
            // add the single string value, mapped to headers, to our rowLines
            if (headerName != null)
            {
                rowLines.Add(rowStr.ToString().Trim());
            }
            rowStr.Clear();
            return rowLines;
        }
    }
}

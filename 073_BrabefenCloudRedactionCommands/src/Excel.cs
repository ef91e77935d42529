/*
 * Redacts spreadsheets. The workbook is loaded and its built-in properties are optionally
 * redacted. Then one of two strategies is chosen: for small inputs with short wish lists, a regex
 * search visits matching cells, replaces their text and colors them; otherwise each wish-list
 * entry is replaced across the workbook as plain text. The output keeps the 97-2003 format only
 * when the input was in it and is xlsx otherwise. Password failures and regex timeouts are mapped
 * to the contract's exceptions.
 */
using Aspose.Cells;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Redaction.Contracts;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using RedactionContract = Brabefen.Cloud.Redaction.Contracts;
using ExcelCell = Aspose.Cells.Cell;
using ExcelWorkbook = Aspose.Cells.Workbook;
using ExcelWorksheet = Aspose.Cells.Worksheet;
using AsposeCell = Aspose.Cells;

namespace Brabefen.Cloud.Redaction.Commands
{
    public sealed class Excel : RedactionBase
    {
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "fileType")]
        public Excel(string fileType, RedactionContract.RedactionCommandOptions redactionCommandOptions, ITraceEventProvider logger) : base(redactionCommandOptions, logger)
        {
            AsposeLicenseCache.SetLicense<License>();
        }

        public override void Redaction(Stream inStream, Stream outStream)
        {
            Guard.ArgumentNotNull(inStream, nameof(inStream));
            Guard.ArgumentNotNull(outStream, nameof(outStream));
            try
            {
                using (var _workbook = new ExcelWorkbook(inStream))
                {
                    if (RedactionOptions.CanCleanAuthorship)
                        RedactMetadata(_workbook);

                    // Both thresholds are base-class uint properties that default to zero, and no
                    // length or count is below zero, so the workbook-level path is taken unless a
                    // caller sets them; e.g. with thresholds 1000000 and 50, a 200000-byte file
                    // with 3 entries takes the cell-level path.
                    if (inStream.Length < FileSizeThreshold && RedactionOptions.WishlistToRedact.Count < WishlistThreshold)
                        CellLevelRedaction(_workbook);
                    else
                        WorkbookLevelRedaction(_workbook);

                    AsposeCell.SaveFormat fileFormat = GetFileFormat(_workbook);

                    _workbook.Save(outStream, fileFormat);
                }
            }
            catch (Exception exception)
            {
                // A CellsException is rewrapped only for the incorrect-password code; other codes
                // reach the bare rethrow.
                if (exception is CellsException cellsException && cellsException.Code == ExceptionType.IncorrectPassword)
                    throw new RedactionContract.PasswordProtectedException();

                if (exception is RegexMatchTimeoutException)
                    throw new RegexMatchTimeoutException($"Excel Redaction - Regex Timeout for '{RegexPattern}'", exception);

                throw;
            }
        }

        private void RedactMetadata(Aspose.Cells.Workbook workBook)
        {
            var metaData = workBook.BuiltInDocumentProperties;

            metaData.Title = RedactContent<Excel>(metaData.Title, Regex, RedactionOptions.ReplacementText);
            metaData.Author = RedactContent<Excel>(metaData.Author, Regex, RedactionOptions.ReplacementText);
            metaData.LastSavedBy = RedactContent<Excel>(metaData.LastSavedBy, Regex, RedactionOptions.ReplacementText);
            metaData.Subject = RedactContent<Excel>(metaData.Subject, Regex, RedactionOptions.ReplacementText);
            metaData.Comments = RedactContent<Excel>(metaData.Comments, Regex, RedactionOptions.ReplacementText);
        }

        private void CellLevelRedaction(AsposeCell.Workbook workBook)
        {
            // Find uses this five-minute regex only to locate cells; the replacement uses the base
            // Regex with its one-second timeout.
            Regex regEx = new Regex(RegexPattern, RegexOptions.None, new TimeSpan(0, 5, 0));
            FindOptions findOptions = new FindOptions()
            {
                RegexKey = true,
                CaseSensitive = false,
                LookInType = LookInType.Values,
                LookAtType = LookAtType.Contains
            };

            foreach (ExcelWorksheet workSheet in workBook.Worksheets)
            {
                ExcelCell cell = null;
                // Passing the previous cell makes Find continue after it, and null starts from the
                // top, so the loop ends when no further cell matches.
                while ((cell = workSheet.Cells.Find(regEx, cell, findOptions)) != null)
                {
                    try
                    {
                        // Assigning the string replaces any non-string value, so a number matched
                        // through its text becomes text.
                        cell.Value = Regex.Replace(cell.StringValue, RedactionOptions.ReplacementText);
                        SetCellColor(cell);
                    }
                    catch (RegexMatchTimeoutException exception)
                    {
                        var redactionException = new RegexMatchTimeoutException($"Excel Redaction - Regex Timeout for '{Regex}' for content of length {cell.StringValue.Length}", exception);

                        // log the timeout and stop, so that no unredacted cell is saved
                        Logger?.TraceError(redactionException);
                        // A timeout aborts the whole workbook, while any other per-cell error is
                        // logged and the search continues from that cell.
                        throw redactionException;
                    }
                    catch (Exception exception)
                    {
                        // log the redaction exception and continue
                        Logger?.TraceError(exception);
                    }
                }
            }
        }

        private void WorkbookLevelRedaction(AsposeCell.Workbook workBook)
        {
            // Workbook-level replacement is case-insensitive plain text without word boundaries
            // and sets no color, so 'Ann' also changes inside 'Annual'.
            ReplaceOptions replaceOptions = new ReplaceOptions { CaseSensitive = false, MatchEntireCellContents = false };

            foreach (string wishList in RedactionOptions.WishlistToRedact)
            {
                if (string.IsNullOrWhiteSpace(wishList)) continue;

                workBook.Replace(wishList, RedactionOptions.ReplacementText, replaceOptions);
            }
        }

        private AsposeCell.SaveFormat GetFileFormat(AsposeCell.Workbook workbook)
        {
            switch (workbook.FileFormat)
            {
                case AsposeCell.FileFormatType.Excel97To2003:
                    return AsposeCell.SaveFormat.Excel97To2003;

                default:
                    // Any other input format is saved as xlsx, e.g. a CSV input comes back as xlsx
                    // data.
                    return AsposeCell.SaveFormat.Xlsx;
            }
        }

        private void SetCellColor(ExcelCell aposeCell)
        {
            // A fresh style is applied, so the cell's earlier formatting is replaced, not only its
            // font color.
            AsposeCell.Style style = new CellsFactory().CreateStyle();
            style.Font.Color = RedactionOptions.Color;
            aposeCell.SetStyle(style);
        }
    }
}

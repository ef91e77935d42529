/*
 * Exports tenant sub-questions from a reader that carries two result sets. The first goes to a
 * file listed under SubQuestion and the second to one listed under SubQuestionTenant, both inside
 * a Questions element. Errors are logged and not thrown, so the caller may get a Questions element
 * with no file entries.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Data;
using System.IO;
using System.Xml.Linq;
using System.Data.SqlClient;

namespace Brabefen.ContentAnalysis.Data.Export
{
    /// <summary>
    /// QuestionExport
    /// </summary>
    public class QuestionExport : ExportBase
    {
        #region Public Methods       

        /// <summary>
        /// Export All data
        /// </summary>
        /// <returns></returns>
        public override XElement Export()
        {
            Logger.Instance.Info($"Export All Data started for Questions with Version Number {this.ModelVersionNumber}");
            XElement objectsElement = XmlUtility.CreateElement("Questions");

            IDataReader dataReader = null;

            try
            {
                QuestionsData questionsData = new QuestionsData();
                dataReader = questionsData.GetTenantSubQuestions();

                if (dataReader != null)
                {
                    var fileName = this.ExportToCSVFile(dataReader);
                    // Each file name sits in a FileName child of its own element, so the import
                    // can hand that element to GetFilePath.
                    objectsElement.Add(this.CreateFileElement("SubQuestion", Path.GetFileName(fileName.Item1)));
                    objectsElement.Add(this.CreateFileElement("SubQuestionTenant", Path.GetFileName(fileName.Item2)));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }

            Logger.Instance.Info($"Export All Data ended for Questions with Version Number {this.ModelVersionNumber}");
            return objectsElement;
        }

        /// <summary>
        /// Write Question to CSV file
        /// </summary>
        /// <param name="dataReader"></param>
        private Tuple<string, string> ExportToCSVFile(IDataReader dataReader)
        {
            var fileName1 = this.GenerateFileName();
            this.WriteCsvFile(dataReader, fileName1);

            var fileName2 = string.Empty;

            // If the reader has only one result set, fileName2 stays empty and SubQuestionTenant
            // gets an empty FileName, which the import treats as no file.
            if (dataReader.NextResult())
            {
                fileName2 = this.GenerateFileName();
                this.WriteCsvFile(dataReader, fileName2);
            }

            return new Tuple<string, string>(fileName1, fileName2);
        }
        #endregion
    }
}

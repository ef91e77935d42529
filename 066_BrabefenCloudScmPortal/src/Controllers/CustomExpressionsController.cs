/*
 * Accepts an uploaded spreadsheet of custom expressions over OData and stores it for the caller's
 * tenant. Post requires a multipart body with exactly one part and reads that part into memory. It
 * parses the part with ExcelParser into a DataTable and passes the table to ValidateContent, which
 * checks the three expected headers in order and fills null string cells with empty strings in
 * place. The validated table then goes to CustomExpressionsManager.UploadCustomExpressions along
 * with the tenant and user name from the factory's user context. The returned entities are copied
 * into CustomExpressionDto objects for the 200 response. SourceContentException is a separate
 * exception type that carries an integer id and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using System.Data;
using System.IO;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Portal.Helper;
using CustomExpressionDto = Brabefen.ContentAnalysis.Common.ViewModels.CustomExpressionDto;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System.Net.Http.Headers;
using Brabefen.Cloud.Scm.Common;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    /// <summary>
    /// Exception class
    /// </summary>
    public class SourceContentException : System.Exception
    {
        /// <summary>
        /// Only one code is defined, and the constructor takes a plain int, so nothing in this
        /// class converts between this enum and ErrorId.
        /// </summary>
        public enum ErrorCode
        {
            FailedToGetContent,
        }

        /// <summary>
        /// The error message
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The error id
        /// </summary>
        public int ErrorId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceContentException"/> class.
        /// </summary>
        /// <param name="errorId">The error identifier.</param>
        /// <param name="message">The message.</param>
        public SourceContentException(int errorId, string message)
        {
            // The id and text are kept only in these two properties; the base Exception
            // constructor is called without a message.
            ErrorMessage = message;
            ErrorId = errorId;
        }
    }

    /// <seealso cref="System.Web.OData.ODataController" />
    public class CustomExpressionsController : ODataController
    {
        /// <summary>
        /// Source of the per-request user context; Post reads the tenant and user name from it.
        /// </summary>
        private readonly Core.Server.Interfaces.ICoreServiceFactory _factory;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomExpressionsController"/> class.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public CustomExpressionsController(Core.Server.Interfaces.ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Posts the specified dummy.
        /// </summary>
        /// <param name="dummy">The dummy.</param>
        /// <returns></returns>
        [ODataRoute("CustomExpressions({dummy})"), ResponseType(typeof(List<CustomExpressionDto>)), HttpPost]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public async Task<HttpResponseMessage> Post([FromODataUri] int dummy)
        {
            Generic.FakeFunction(dummy);
            try
            {
                // A body that is not multipart gets a 415 response returned directly rather than
                // thrown, so it does not pass through the catch block below.
                if (!Request.Content.IsMimeMultipartContent())
                    return ResponseHelper.PrepareResponse(Request, HttpStatusCode.UnsupportedMediaType);

                IUserContextProvider userContext = _factory.GetUserContextProvider();
                // A missing context or an empty user name stops the upload before any file content
                // is parsed.
                if (userContext == null || string.IsNullOrEmpty(userContext.UserName))
                {
                    throw WebErrorHandling.AsODataException("Unauthorized request", new UnauthorizedAccessException(), HttpStatusCode.Unauthorized);
                }

                byte[] result = await Request.Content.ReadAsByteArrayAsync();

                #region File data from the content
                System.Net.Http.MultipartMemoryStreamProvider provider = await Request.Content.ReadAsMultipartAsync();

                // Exactly one part is accepted, so a request with no parts or with several files
                // is rejected.
                if (provider == null || provider.Contents == null || provider.Contents.Count != 1)
                {
                    throw new NotSupportedException("Request Content is invalid.");
                }

                HttpContent file = provider.Contents[0];
                // The part is buffered in full into a MemoryStream, so the whole file is held in
                // memory while ExcelParser reads it.
                Stream stream = new MemoryStream(await file.ReadAsByteArrayAsync());

                if (stream == null || stream.Length == 0)
                {
                    throw new NotSupportedException("Request Content is invalid.");
                }

                var excel = new ExcelParser(false);
                DataTable dtResult = excel.ParseFile(stream);

                // Must run before the upload, because it rejects malformed sheets and also
                // replaces null string cells in dtResult with empty strings.
                ValidateContent(dtResult);

                List<CustomExpressionDto> dtos = new List<CustomExpressionDto>();
                List<Scm.Common.Entities.CustomExpressionsInfo> cxs = new CustomExpressionsManager().UploadCustomExpressions(dtResult, userContext.CurrentTenant, userContext.UserName);

                // A null result from the manager produces an empty list with status 200.
                if (cxs != null)
                {
                    foreach (Scm.Common.Entities.CustomExpressionsInfo cx in cxs)
                    {
                        dtos.Add(new CustomExpressionDto { ExpressionId = cx.ExpressionId, ExpressionName = cx.ExpressionName, SearchTermName = cx.SearchTermName, Result = cx.Result });
                    }
                }

                return Request.CreateResponse(HttpStatusCode.OK, dtos);
                #endregion
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // Any exception thrown in the try block is logged and reported with this one
                // generic message and status 500.
                throw WebErrorHandling.AsODataException("Data is not in a recognized format.", ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Validates the content.
        /// </summary>
        /// <param name="dtResult">The dt result.</param>
        /// <exception cref="System.NotSupportedException">Invalid excel file.</exception>
        private void ValidateContent(DataTable dtResult)
        {
            // Rejects a null table, a table with no data rows, or any column count other than
            // three. For example, a sheet with four columns fails here before the headers are
            // compared.
            if ((dtResult == null || dtResult.Rows.Count == 0) || dtResult.Columns.Count != 3)
            {
                throw new NotSupportedException("Invalid excel file.");
            }

            string[] expectedHeaders = new string[] { "Expression Name", "Regular Expression", "Search Term Name" };

            // read each column and validate it
            for (int i = 0; i < dtResult.Columns.Count; i++)
            {
                // Headers must appear in exactly this order and are compared without regard to
                // case. So "expression name" passes, but a sheet with the first two columns
                // swapped fails.
                if (!dtResult.Columns[i].ColumnName.Equals(expectedHeaders[i], StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException("Invalid excel file.");
                }
            }

            foreach (DataRow row in dtResult.Rows)
            {
                foreach (DataColumn column in dtResult.Columns)
                {
                    // Null cells in string columns are overwritten with empty strings on the table
                    // itself, so the manager receives no DBNull text values. Nulls in columns of
                    // other types are left as they are.
                    if (row.IsNull(column))
                    {
                        if (column.DataType == typeof(string))
                        {
                            row.SetField(column, string.Empty);
                        }
                    }
                }
            }
        }
    }
}

/*
 * Web API endpoints that protect text with MachineKeyStringProtector, return setting values, and
 * list supported file types. The text can be today's UTC date or caller text sent in the route or
 * the request body. The setting and file-type endpoints first ask the injected factory for the
 * user context and serve only callers with a non-empty user name. They handle failures in
 * different ways: the setting lookup answers 400, and the file-type listing rethrows an error with
 * status 500.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Scm.Data;
using FileTypeDto = Brabefen.ContentAnalysis.Common.ViewModels.FileTypeDto;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Brabefen.Cloud.Core;
using System.Collections.Generic;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{

    public class UtilityController : ApiController
    {
        private readonly ICoreServiceFactory _factory;

        /// <summary>
        /// The factory is supplied through constructor injection, so whatever dependency resolver
        /// Web API uses must be able to provide an ICoreServiceFactory.
        /// </summary>
        public UtilityController(ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Gets an encrypted date.
        /// </summary>
        /// <returns>An encrypted date.</returns>
        [HttpGet]
        [Route("api/v1.0/Utility/Date")]
        public async Task<IHttpActionResult> GetEncryptedDate()
        {
            // The date is taken in UTC, but ToShortDateString formats it with the current thread
            // culture, so the protected text's date layout depends on the server culture.
            return Ok(MachineKeyStringProtector.Protect(DateTime.UtcNow.ToShortDateString()));
        }

        /// <summary>
        /// Encrypts the specified string.
        /// </summary>
        /// <param name="plainText">The plain text.</param>
        /// <returns>An encrypted text.</returns>
        [HttpGet]
        [Route("api/v1.0/Utility/Encrypt/{plainText}")]
        public async Task<IHttpActionResult> GetEncrypt(string plainText)
        {
            // The text comes from a URL path segment. The POST endpoint below accepts the same
            // input from the request body instead.
            return Ok(MachineKeyStringProtector.Protect(plainText));
        }

        /// <summary>
        /// Encrypts the specified string.
        /// </summary>
        /// <param name="plainText">The plain text.</param>
        /// <returns>An encrypted text.</returns>
        [HttpPost]
        [Route("api/v1.0/Utility/Encrypt")]
        public async Task<IHttpActionResult> Encrypt([FromBody] string plainText)
        {
            // [FromBody] binds a JSON string literal body. A missing body leaves plainText null,
            // and it is passed on to Protect unchanged.
            return Ok(MachineKeyStringProtector.Protect(plainText));
        }

        /// <summary>
        /// Gets an setting value.
        /// </summary>
        /// <param name="key">The setting key.</param>
        /// <returns>An setting value.</returns>
        [Route("api/v1.0/Utility/SettingValue/{key}")]
        [HttpGet]
        public async Task<IHttpActionResult> GetSettingValue(string key)
        {
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                // The value is returned only when the provider exists and reports a non-empty user
                // name. Otherwise the endpoint answers 400, not the 401 that GetSupportedTypes
                // returns for the same case.
                if (userContext != null && !string.IsNullOrEmpty(userContext.UserName))
                {
                    return Ok(SettingHelper.GetSettingValue(key));
                }
                return BadRequest();
            }
            catch(Exception ex)
            {
                // Any exception, including one from SettingHelper, is logged and reported as a
                // plain 400 that carries no exception details.
                Logger.Instance.Error(ex);
                return BadRequest();
            }
        }

        /// <summary>
        /// This endpoint is deprecated because it moved to result service.
        /// Gets the supported types.
        /// </summary>
        /// <returns></returns>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [Route("api/v1.0/Utility/SupportedTypes")]
        [HttpGet]
        public async Task<IHttpActionResult> GetSupportedTypes()
        {
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                if (userContext != null && !string.IsNullOrEmpty(userContext.UserName))
                {
                    FileTypeData fileTypeData = new FileTypeData();
                    List<FileTypeDto> fileTypeDtos = new List<FileTypeDto>();
                    foreach (FileTypeInfo info in fileTypeData.GetSupportedFileTypes())
                    {
                        // Each FileTypeInfo becomes a DTO that carries only FileType and
                        // Extension.
                        fileTypeDtos.Add(this.ConvertInfoToDto(info));
                    }
                    return this.Ok(fileTypeDtos);
                }
                else
                {
                    // An empty challenge array gives a 401 response with no WWW-Authenticate
                    // values.
                    return this.Unauthorized(new AuthenticationHeaderValue[0]);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc);
                // Unlike GetSettingValue, this endpoint rethrows: the exception message, the
                // exception and status 500 go to WebErrorHandling.AsODataException, and the result
                // is thrown.
                throw WebErrorHandling.AsODataException(exc.Message, exc, HttpStatusCode.InternalServerError);
            }
        }

        private FileTypeDto ConvertInfoToDto(FileTypeInfo info)
        {
            return new FileTypeDto()
            {
                FileType = info.FileType,
                Extension = info.Extension
            };
        }
    }
}

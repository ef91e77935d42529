/*
 * Lets operators read and update global key/value settings through OData, mapping between
 * SettingInfo records from SettingManager and Setting DTOs. GetSettings and GetSetting return data
 * only when CloudCoreHelper.IsOperator is true; other callers get an empty result rather than an
 * error, while Put answers them with Unauthorized. Put takes the DTO from the delta, sets its id
 * to the URL key, converts it back to SettingInfo and saves it. The two private
 * ConvertSettingToDto overloads share one name and are chosen by parameter type, one for each
 * direction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.Unity.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Interception.Unity;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Portal.Helper;
using Setting = Brabefen.ContentAnalysis.Common.ViewModels.SettingDto;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.CloudHelper;
using Microsoft.Data.OData;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class SettingsController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;



        public SettingsController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        /// <summary>
        /// This endpoint is deprecated because it moved to result service.
        /// </summary>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [EnableQuery]
        public IQueryable<Setting> GetSettings()
        {
            List<Setting> setting = new List<Setting>();
            // Non-operators get an empty list, not an error.
            if (CloudCoreHelper.IsOperator(_factory))
            {
                SettingManager settingManager = new SettingManager();
                List<SettingInfo> settingInfoCollection = settingManager.GetSettings();
                // A null result from the manager is handled the same way as an empty one.
                if (settingInfoCollection != null)
                {
                    using (List<SettingInfo>.Enumerator iter = settingInfoCollection.GetEnumerator())
                    {
                        while (iter.MoveNext())
                        {
                            setting.Add(ConvertSettingToDto(iter.Current));
                        }
                    }
                }
            }
            return setting.AsQueryable();
        }

        /// <summary>
        /// This endpoint is deprecated because it moved to result service.
        /// </summary>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [EnableQuery]
        public SingleResult<Setting> GetSetting([FromODataUri] int key)
        {
            List<Setting> setting = new List<Setting>();
            try
            {
                if (CloudCoreHelper.IsOperator(_factory))
                {
                    SettingManager settingManager = new SettingManager();
                    SettingInfo settingInfo = settingManager.GetSetting(key);
                    // A SettingId of 0 marks a missing key and gives NotFound with the key in the
                    // message; for key 7 the message is "Setting key 7 does not exist."
                    if (settingInfo.SettingId == 0)
                    {
                        string errResp = string.Empty;
                        errResp = string.Format("Setting key {0} does not exist.", key);
                        throw errResp.AsODataException(new Exception(errResp), HttpStatusCode.NotFound);
                    }
                    if (settingInfo != null)
                    {
                        setting.Add(ConvertSettingToDto(settingInfo));
                    }
                }
                // The list holds at most one item, and it is empty for non-operators.
                return SingleResult.Create(setting.AsQueryable());
            }
            catch (HttpResponseException hre)
            {
                Logger.Instance.Error(hre);
                _logger.TraceError(hre);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                // Any failure other than an HTTP error gets a fixed message and status 500.
                throw "An error occured while retrieving setting.".AsODataException(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// This endpoint is deprecated because it moved to result service.
        /// </summary>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [HttpPut]
        public IHttpActionResult Put([FromODataUri] int key, Delta<Setting> patch)
        {
            // Only operators may update; everyone else gets 401 before the body is read.
            if (!CloudCoreHelper.IsOperator(_factory))
            {
                return Unauthorized();
            }

            // GetInstance returns the delta's underlying Setting, and that whole object is saved,
            // not only the properties the client changed.
            Setting settingDetail = patch.GetInstance();
            // The key in the URL overrides any SettingId sent in the body.
            settingDetail.SettingId = key;
            try
            {
                SettingManager settingManager = new SettingManager();
                settingManager.UpdateSetting(ConvertSettingToDto(settingDetail));
            }
            catch (ODataException ode)
            {
                // Only ODataException becomes a 400 with its message; any other exception from
                // UpdateSetting is not caught here.
                return BadRequest(ode.Message);
            }

            // Success is answered with Created and the saved DTO, not with Ok.
            return Created(settingDetail);
        }

        /// <summary>
        /// Converts a record to a DTO, copying all four fields one to one.
        /// </summary>
        private Setting ConvertSettingToDto(SettingInfo settingInfo)
        {
            return new Setting
            {
                SettingId = settingInfo.SettingId,
                KeyName = settingInfo.KeyName,
                KeyValue = settingInfo.KeyValue,
                Remarks = settingInfo.Remarks

            };
        }

        /// <summary>
        /// Converts a DTO back to a record, the reverse direction despite the shared name; Put uses
        /// it before saving.
        /// </summary>
        private SettingInfo ConvertSettingToDto(Setting settingDetail)
        {
            return new SettingInfo
            {
                SettingId = settingDetail.SettingId,
                KeyName = settingDetail.KeyName,
                KeyValue = settingDetail.KeyValue,
                Remarks = settingDetail.Remarks
            };
        }
    }
}

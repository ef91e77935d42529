/*
 * Forwards farm-level requests to the management service client from GetManagementService:
 * removing a SharePoint solution, reading, saving and removing farm properties, sending farm size
 * and build version telemetry, refreshing topology and importing a repository. The property and
 * solution methods log the request, call the service, and on failure log the raw exception and
 * throw whatever GetFriendlyException returns. The telemetry methods only log failures.
 * ImportRepository returns the converted exception instead of throwing it. The class also holds a
 * static instance and two comparers, one ordering objects by name and one testing equality through
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    #region  Model

    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        #region Public

        public void RemoveSharePointSolution(SharePointSolution solution, Guid farmId)
        {
            try
            {
                // string.Format uses the solution's ToString, and a null solution formats as an
                // empty string.
                Logger.Instance.Debug(string.Format("RemoveSharePointSolution(Solution:{0})", solution));
                GetManagementService().RemoveSharePointSolution(solution, farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
                // Callers get the converted exception; the original is kept only in the debug log.
                throw GetFriendlyException(ex);
            }
        }

        public Dictionary<string, object> GetFarmProperties(IList<string> farmPropertyKeys, Guid farmId)
        {
            try
            {
                Logger.Instance.Debug("GetFarmProperties()");
                Dictionary<string, object> farmProperties = GetManagementService().GetFarmProperties(farmPropertyKeys, farmId);

                // A null result is passed back to the caller unchanged, and the per-key logging is
                // skipped.
                if (farmProperties != null)
                {
                    Logger.Instance.Debug(string.Format("GetFarmProperties() returned {0} properties.", farmProperties.Count));
                    
                    // The loop only reads each value by its key, so the dictionary is not changed
                    // while it is being enumerated.
                    foreach (string key in farmProperties.Keys)
                        Logger.Instance.Verbose(string.Format("   {0} = {1}", key, farmProperties[key]));
                }

                return farmProperties;
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
                throw GetFriendlyException(ex);
            }
        }

        public void SaveFarmProperties(IDictionary<string, object> farmProperties, Guid farmId)
        {
            try
            {
                Logger.Instance.Debug("SaveFarmProperties()");

                // A null or empty dictionary never reaches the service: the method writes one
                // debug line and returns without an exception.
                if (farmProperties != null && farmProperties.Count > 0)
                {
                    GetManagementService().SaveFarmProperties(farmProperties, farmId);

                    // This runs only after the service call returns, so the logged count means the
                    // save did not throw.
                    Logger.Instance.Debug(string.Format("SaveFarmProperties() saved {0} properties.", farmProperties.Count));

                    foreach (string key in farmProperties.Keys)
                        Logger.Instance.Verbose(string.Format("   {0} = {1}", key, farmProperties[key]));
                }
                else
                    Logger.Instance.Debug("There are no farm properties to save.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
                throw GetFriendlyException(ex);
            }
        }

        public void RemoveFarmProperties(IList<string> farmPropertyKeys, Guid farmId)
        {
            try
            {
                Logger.Instance.Debug("RemoveFarmProperties()");

                // As with saving, a null or empty key list skips the service call and only logs.
                if (farmPropertyKeys != null && farmPropertyKeys.Count > 0)
                {
                    GetManagementService().RemoveFarmProperties(farmPropertyKeys, farmId);

                    Logger.Instance.Debug(string.Format("RemoveFarmProperties() removed {0} properties.", farmPropertyKeys.Count));

                    foreach (string key in farmPropertyKeys)
                        Logger.Instance.Verbose(string.Format("   {0}", key));
                }
                else
                    Logger.Instance.Debug("There are no farm properties to remove.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
                throw GetFriendlyException(ex);
            }
        }

        /// <summary>
        /// Any failure, from either service call, is logged and swallowed, so telemetry never
        /// breaks the caller.
        /// </summary>
        public void SendTelemetryFarmSizeDetails(Guid farmId)
        {
            try
            {
                Dictionary<string, string> telemetryFeatureExtendedInfo = GetManagementService().GetFarmSizeDetails(farmId);
                GetManagementService().SendTelemetryFeatureWithExtendedInfo(TelemetryHelper.FeatureName.GetFarmSizeDetails, telemetryFeatureExtendedInfo);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
        }
        public void SendTelemetryFarmSPVersion(Guid FarmVersion)
        {
            try
            {
                // The Guid argument is passed as it stands. A null version would make ToString
                // throw, and the catch below would log that exception.
                Version farmBuildversion = GetManagementService().GetFarmBuildVersion(FarmVersion);
                Dictionary<string, string> telemetryFeatureExtendedInfo = new Dictionary<string, string>();
                // The dictionary is new and gets one fixed key, so Add cannot hit a duplicate.
                telemetryFeatureExtendedInfo.Add("SharePoint Version", farmBuildversion.ToString());
                GetManagementService().SendTelemetryFeatureWithExtendedInfo(TelemetryHelper.FeatureName.GetFarmVersion, telemetryFeatureExtendedInfo);
                Logger.Instance.Debug("Send Farm Version to Telemetry");
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
        }
        /// <summary>
        /// Unlike the methods above, this one targets the given endpoint and has no try/catch, so
        /// exceptions reach the caller unconverted.
        /// </summary>
        public void UpdateFarmId(Uri managementServiceEndPoint, Guid farmId)
        {
            GetManagementService(managementServiceEndPoint).UpdateFarmIdOnRepositoryTables(farmId);
        }

        /// <summary>
        /// No logging and no exception conversion happen here; service errors propagate as thrown.
        /// </summary>
        public void UpdateLiveServesTopology()
        {
            GetManagementService().UpdateLiveServesTopology();
        }

        public void UpdateVssComponentsTopology()
        {
            GetManagementService().UpdateVssComponentsTopology();
        }
        /// <summary>
        /// Returns null on success and also when MSConnection is null; otherwise returns, rather
        /// than throws, the converted exception.
        /// </summary>
        public Exception ImportRepository(FarmConnection MSConnection, Guid farmId, string sqlInstance, string repositoryName, string userName, string password)        
        {   
            Logger.Instance.Debug("ImportRepository()");

            Exception resultException = null;
            try 
            {
                Uri endpoint = null;
                // A null connection means nothing is sent and nothing is logged beyond the entry
                // line.
                if (MSConnection != null)
                {
                    SpContentMetadata spMeta = new SpContentMetadata(farmId, sqlInstance, repositoryName, userName, password);
                    endpoint = MSConnection.ManagementServiceEndpoint;
                    // If the connection has no endpoint, ToString throws here, and the catch turns
                    // that into the returned exception.
                    Logger.Instance.Debug("   Management Service Endpoint: " + endpoint.ToString());
                    GetManagementService(endpoint).ImportRepository(spMeta);

                    Logger.Instance.Debug(string.Format("SharePoint Backup Respository migration requested for {0}\\{1} to farm {2}.", sqlInstance, repositoryName, farmId));
                }
            } 
            catch (Exception exception) 
            {
                resultException = GetFriendlyException(exception);
            }

            return resultException;
        }

        #endregion

        /// <summary>
        /// Created once when the type is initialised, so every use of this field shares the same
        /// model.
        /// </summary>
        static readonly ApplicationModel instance = new ApplicationModel();
        
        /// <summary>
        /// Orders serialized objects by Name without regard to case. A null object counts as an
        /// empty name, so it sorts before any non-empty name.
        /// </summary>
        private class PBObjectSorter : IComparer<PBSerializedObject>
        {
            public int Compare(PBSerializedObject x, PBSerializedObject y)
            {
                string xName = (null != x) ? x.Name : "";
                string yName = (null != y) ? y.Name : "";

                // The true argument ignores case, so "alpha" vs "Beta" gives a negative result and
                // "ALPHA" vs "alpha" gives zero.
                return string.Compare(xName, yName, true);
            }
        }

        /// <summary>
        /// Builds an IEqualityComparer from delegates, so callers such as Distinct or HashSet can
        /// compare by any rule without writing a comparer class.
        /// </summary>
        public class LambdaComparer<T> : IEqualityComparer<T>
        {
            private readonly Func<T, T, bool> _lambdaComparer;
            private readonly Func<T, int> _lambdaHash;

            /// <summary>
            /// Every object gets hash 0, so all items fall into one bucket. Equality then depends
            /// only on the lambda, and each lookup checks items one by one.
            /// </summary>
            public LambdaComparer(Func<T, T, bool> lambdaComparer) :
                this(lambdaComparer, o => 0)
            {
            }

            /// <summary>
            /// Both delegates are required. Objects the comparer calls equal must get the same
            /// hash, or hash-based collections will treat them as different.
            /// </summary>
            public LambdaComparer(Func<T, T, bool> lambdaComparer, Func<T, int> lambdaHash)
            {
                if (lambdaComparer == null)
                    throw new ArgumentNullException("lambdaComparer");
                if (lambdaHash == null)
                    throw new ArgumentNullException("lambdaHash");

                _lambdaComparer = lambdaComparer;
                _lambdaHash = lambdaHash;
            }

            public bool Equals(T x, T y)
            {
                return _lambdaComparer(x, y);
            }

            public int GetHashCode(T obj)
            {
                return _lambdaHash(obj);
            }
        }
    }

    #endregion Model
}

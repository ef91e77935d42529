/*
 * Writes trace messages to the SharePoint 2010 diagnostics service entirely through reflection.
 * One shared instance is built when the type is first used, and its constructor caches the
 * diagnostics types and the local service object in static fields. Each WriteLog call filters by
 * LoggingThreshold, maps the severity onto SharePoint event and trace severity names, wraps the
 * category and product names in category and area objects, and invokes WriteTrace. Any failure
 * while writing is swallowed, so callers never see logging errors.
 */
using System;
using System.Reflection;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    internal class UlsTraceLogger2010 : IUlsTraceLogger
    {
        /// <summary>
        /// Instance hands out this single object, and creating it runs the constructor that fills
        /// the static fields below.
        /// </summary>
        private static readonly UlsTraceLogger2010 _instance = new UlsTraceLogger2010();

        private static Type _diagnosticsAreaType;
        private static Type _diagnosticsCategoryType;
        private static Type _eventSeverityType;
        private static object _localDiagnosticsService;
        private static Assembly _spAssembly;
        private static Type _spDiagnosticsServiceType;
        private static Type _traceSeverityType;

        private UlsTraceLogger2010()
        {
            // Loading by full strong name binds to the version 14 assembly specifically; an
            // exception here surfaces when the type is first used.
            _spAssembly = Assembly.Load(
                "Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");

            _spDiagnosticsServiceType = _spAssembly.GetType("Microsoft.SharePoint.Administration.SPDiagnosticsService");
            // Local is a static property, so reflection ignores the instance passed as the target;
            // the returned service object is the one every later write goes through.
            _localDiagnosticsService = _spDiagnosticsServiceType.GetProperty("Local", BindingFlags.Public | BindingFlags.Static).GetValue(Activator.CreateInstance(_spDiagnosticsServiceType), null);
            _diagnosticsAreaType = _spAssembly.GetType("Microsoft.SharePoint.Administration.SPDiagnosticsArea");
            _diagnosticsCategoryType = _spAssembly.GetType("Microsoft.SharePoint.Administration.SPDiagnosticsCategory");
            _eventSeverityType = _spAssembly.GetType("Microsoft.SharePoint.Administration.EventSeverity");
            _traceSeverityType = _spAssembly.GetType("Microsoft.SharePoint.Administration.TraceSeverity");
        }

        public void WriteLog(string category, string message, UlsLoggingSeverity severity)
        {
            // Passes LoggingProductName, which stays null until set, as the diagnostics area name.
            WriteLog(category, message, severity, this.LoggingProductName);
        }

        public void WriteLog(string category, string message, UlsLoggingSeverity severity, string productName)
        {
            // Severities compare by declared value (Undefined 0, Exception 1, Critical 2, Warning
            // 3, Informational 4). A threshold of Warning therefore writes everything but
            // Informational, while the default threshold of Undefined writes only Undefined
            // messages. The try also covers the reflection lookups, so a failed lookup just drops
            // the message.
            try
            {
                // only write the log if we're not exceeding the threshold
                if (severity <= LoggingThreshold)
                {
                    // we will translate the static severity to ULS's severities
                    // exception will be logged as "error" unexpected, undefined as unexpected
                    // there is no critical event severity so we will log that with a high trace severity
                    string ulsEventSeverityName = "None";
                    string ulsTraceSeverityName = "Unexpected";

                    // Each name must match a member of SharePoint's EventSeverity or TraceSeverity
                    // enum exactly, because it is looked up by field name below.
                    switch(severity)
                    {
                        case UlsLoggingSeverity.Critical:
                            ulsEventSeverityName = "Error";
                            ulsTraceSeverityName = "High";
                            break;
                        case UlsLoggingSeverity.Exception:
                            ulsEventSeverityName = "Error";
                            ulsTraceSeverityName = "Unexpected";
                            break;
                        case UlsLoggingSeverity.Informational:
                            ulsEventSeverityName = "Information";
                            ulsTraceSeverityName = "Verbose";
                            break;
                        case UlsLoggingSeverity.Warning:
                            ulsEventSeverityName = "Warning";
                            ulsTraceSeverityName = "Medium"; 
                            break;
                        default:
                            ulsEventSeverityName = "None";
                            ulsTraceSeverityName = "Unexpected"; 
                            break;
                    }

                    // get ULS's enum values through reflection
                    object ulsEventSeverityValue = _eventSeverityType.GetField(ulsEventSeverityName).GetValue(null);
                    // Static enum fields are read with a null target; an unknown name makes
                    // GetField return null, and the resulting exception is absorbed by the catch.
                    object ulsTraceSeverityValue = _traceSeverityType.GetField(ulsTraceSeverityName).GetValue(null);

                    // create an instance of SPDiagnosticsCategory with the corresponding severities
                    object diagCategory = Activator.CreateInstance(_diagnosticsCategoryType, new object[] { category, ulsTraceSeverityValue, ulsEventSeverityValue });
                    // The area is built from the product name and a null second argument;
                    // assigning it to Area groups the category under that product.
                    object diagArea = Activator.CreateInstance(_diagnosticsAreaType, new object[] { productName, null });
                    _diagnosticsCategoryType.GetProperty("Area").SetValue(diagCategory, diagArea, null);

                    // this is a necessary default thats supposed to provide for filtering
                    uint id = 0x1;

                    // finally, log the message
                    _spDiagnosticsServiceType.GetMethod("WriteTrace")
                        .Invoke(_localDiagnosticsService,
                            new object[] { id, diagCategory, ulsTraceSeverityValue, message, null }
                        );
                }
            }
            catch (Exception)
            {
                // swallow any exceptions here
            }
        }

        /// <summary>
        /// Every caller shares this one logger, and with it the same threshold and product name.
        /// </summary>
        public static IUlsTraceLogger Instance { get { return _instance; } }

        public string LoggingProductName { get; set; }

        /// <summary>
        /// Defaults to Undefined, the lowest value, until a caller raises it.
        /// </summary>
        public UlsLoggingSeverity LoggingThreshold { get; set; }
    }
}

/*
 * Writes messages to the SharePoint ULS trace log by calling the Windows event-tracing functions
 * in advapi32 directly. One instance is built at type initialization, and its constructor
 * registers it as a trace provider under the farm's TraceSessionGuid. ETW then calls
 * ControlCallback to hand over a logging handle when a session enables events, and to clear it on
 * disable. WriteLog filters by LoggingThreshold, maps the severity and fills a fixed-layout
 * ULSTrace. It shortens the declared size to the message end and calls TraceEvent only while a
 * handle is held. The finalizer releases the registration.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    internal class UlsTraceLogger2007 : IUlsTraceLogger
    {
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds the function
        /// pointer given to RegisterTraceGuids. If it were collected, ETW would call into freed
        /// code.
        /// </summary>
        private NativeMethods.EtwProc _controlCallback;
        /// <summary>
        /// Set and cleared by ControlCallback. While it is 0, every write is skipped.
        /// </summary>
        private ulong _hTraceLog;
        /// <summary>
        /// Registration handle from RegisterTraceGuids, released by the finalizer.
        /// </summary>
        private ulong _hTraceReg;

        private unsafe UlsTraceLogger2007()
        {
            _controlCallback = new NativeMethods.EtwProc(ControlCallback);
            Guid controlGuid = SPFarm.Local.TraceSessionGuid;
            // If registration does not succeed, no enable request arrives and _hTraceLog stays 0,
            // so nothing is written.
            NativeMethods.RegisterTraceGuids(_controlCallback, null, ref controlGuid, 0, IntPtr.Zero, null, null, out _hTraceReg);
            LoggingProductName = _exeName;
            // The threshold is fixed when the singleton is built, through a settings read that
            // touches the current request's site. Later changes apply only by setting
            // LoggingThreshold.
            LoggingThreshold = SelfServiceSettings.UlsLoggingSeverity;
        }

        /// <summary>
        /// A static field holds the singleton, so this normally runs only at AppDomain shutdown.
        /// </summary>
        ~UlsTraceLogger2007()
        {
            NativeMethods.UnregisterTraceGuids(_hTraceReg);
        }

        public void WriteLog(string category, string message, UlsLoggingSeverity severity)
        {
            WriteLog(category, message, severity, LoggingProductName);
        }

        /// <summary>
        /// A null message throws at message.Length and ends in the catch, so nothing is written.
        /// </summary>
        public void WriteLog(string category, string message, UlsLoggingSeverity severity, string productName)
        {
            try
            {
                // Only log messages if they're at least as severe as our set threshold
                if (severity <= LoggingThreshold)
                {
                    // Informational maps to Verbose (100) and any unlisted member maps to
                    // Unassigned (0). The numeric value chosen becomes Header.Class.Level.
                    TraceSeverity traceSeverity = TraceSeverity.Verbose;
                    switch (severity)
                    {
                        case UlsLoggingSeverity.Critical: traceSeverity = TraceSeverity.High; break;
                        case UlsLoggingSeverity.Exception: traceSeverity = TraceSeverity.Unexpected; break;
                        case UlsLoggingSeverity.Informational: traceSeverity = TraceSeverity.Verbose; break;
                        case UlsLoggingSeverity.Warning: traceSeverity = TraceSeverity.Medium; break;
                        default: traceSeverity = TraceSeverity.Unassigned; break;
                    }

                    // Reconstructed the parameters for the TraceEvent call as defined in the ULS documentation
                    // See http://msdn.microsoft.com/en-us/library/microsoft.sharepoint.administration.spdiagnosticsarea.diagnosticsflowdirection.aspx
                    NativeMethods.ULSTrace traceMessage = new NativeMethods.ULSTrace();
                    // Starts as the full marshaled size, including the whole 800-character message
                    // buffer, and is reduced below.
                    traceMessage.Header.Size = (ushort)Marshal.SizeOf(typeof(NativeMethods.ULSTrace));
                    traceMessage.Header.Flags = (uint)NativeMethods.WNODE_FLAG_TRACED_GUID;
                    traceMessage.ULSHeader.dwVersion = (uint)NativeMethods.TRACE_VERSION_CURRENT;
                    traceMessage.ULSHeader.dwFlags = NativeMethods.TraceFlags.TRACE_FLAG_ID_AS_ASCII;
                    traceMessage.ULSHeader.Size = (ushort)Marshal.SizeOf(typeof(NativeMethods.ULSTraceHeader));
                    // This path always sends tag 0. Only WriteTrace passes a caller-supplied tag.
                    traceMessage.ULSHeader.Id = 0;
                    traceMessage.Header.Class.Level = (byte)traceSeverity;
                    traceMessage.ULSHeader.wzExeName = _exeName;
                    traceMessage.ULSHeader.wzProduct = productName;
                    traceMessage.ULSHeader.wzCategory = category;
                    traceMessage.ULSHeader.wzMessage = message;
                    traceMessage.ULSHeader.correlationID = System.Guid.Empty;

                    // The TraceEvent API isn't smart enough to ignore the extra null bytes for the message string, if it's shorter than the max size
                    if (message.Length < NativeMethods.MESSAGE_BUFFER_SIZE)
                    {
                        // Example: a 100-character message leaves (800 - 101) * 2 = 1398 unused
                        // bytes after its terminator, and both sizes drop by that amount. Messages
                        // of 800 characters or more skip this step and are truncated to fit when
                        // marshaled.
                        ushort remainingBytes = (ushort)((NativeMethods.MESSAGE_BUFFER_SIZE - (message.Length + 1)) * sizeof(char));
                        traceMessage.Header.Size -= remainingBytes;
                        traceMessage.ULSHeader.Size -= remainingBytes;
                    }

                    // And finally, call the native method to log the error
                    if (_hTraceLog != 0) NativeMethods.TraceEvent(_hTraceLog, ref traceMessage);
                }
            }
            // We're always going to want to fail gracefully from a logging error, so we just swallow exceptions here
            catch (Exception)
            {
                // No-op
            }
        }

        public string LoggingProductName { get; set; }
        public UlsLoggingSeverity LoggingThreshold { get; set; }

        /// <summary>
        /// Enabling reads the session's logging handle out of Buffer, and disabling resets it to 0
        /// so WriteLog stops sending. Any other request returns ERROR_INVALID_PARAMETER. The output
        /// size is always set to 0, since no data is returned.
        /// </summary>
        private unsafe uint ControlCallback(NativeMethods.WMIDPREQUESTCODE RequestCode, IntPtr Context, uint* InOutBufferSize, IntPtr Buffer)
        {
            uint status;
            switch (RequestCode)
            {
                case NativeMethods.WMIDPREQUESTCODE.WMI_ENABLE_EVENTS:
                    _hTraceLog = NativeMethods.GetTraceLoggerHandle(Buffer);
                    status = 0;
                    break;
                case NativeMethods.WMIDPREQUESTCODE.WMI_DISABLE_EVENTS:
                    _hTraceLog = 0;
                    status = 0;
                    break;
                default:
                    status = NativeMethods.ERROR_INVALID_PARAMETER;
                    break;
            }

            *InOutBufferSize = 0;
            return status;
        }

        /// <summary>
        /// Repeats the constructor's registration, storing the new handle in _hTraceReg.
        /// </summary>
        private unsafe void RegisterTraceProvider()
        {
            Guid ControlGuid = Microsoft.SharePoint.Administration.SPFarm.Local.TraceSessionGuid;
            NativeMethods.RegisterTraceGuids(_controlCallback, null, ref ControlGuid, 0, IntPtr.Zero, null, null, out _hTraceReg);
        }

        /// <summary>
        /// Packs the first four characters with the first in the top byte: "abcd" gives 0x61626364.
        /// The string needs at least four characters.
        /// </summary>
        private uint TagFromString(string wzTag)
        {
            return ((uint)wzTag[0]) << 24 | ((uint)wzTag[1]) << 16 | ((uint)wzTag[2]) << 8 | ((uint)wzTag[3]);
        }

        private void UnregisterTraceProvider()
        {
            NativeMethods.UnregisterTraceGuids(_hTraceReg);
        }

        /// <summary>
        /// Builds the same message as WriteLog, but with a caller-supplied tag, level, correlation
        /// ID and executable name. It has no threshold check and no exception handling.
        /// </summary>
        private void WriteTrace(uint tag, TraceSeverity level, Guid correlationGuid, string exeName, string productName, string categoryName, string message)
        {
            // Reconstructed the parameters for the TraceEvent call as defined in the ULS documentation
            // See http://msdn.microsoft.com/en-us/library/microsoft.sharepoint.administration.spdiagnosticsarea.diagnosticsflowdirection.aspx
            NativeMethods.ULSTrace traceMessage = new NativeMethods.ULSTrace();
            traceMessage.Header.Size = (ushort)Marshal.SizeOf(typeof(NativeMethods.ULSTrace));
            traceMessage.Header.Flags = (uint)NativeMethods.WNODE_FLAG_TRACED_GUID;
            traceMessage.ULSHeader.dwVersion = (uint)NativeMethods.TRACE_VERSION_CURRENT;
            traceMessage.ULSHeader.dwFlags = NativeMethods.TraceFlags.TRACE_FLAG_ID_AS_ASCII;
            traceMessage.ULSHeader.Size = (ushort)Marshal.SizeOf(typeof(NativeMethods.ULSTraceHeader));
            traceMessage.ULSHeader.Id = tag;
            traceMessage.Header.Class.Level = (byte)level;
            traceMessage.ULSHeader.wzExeName = exeName;
            traceMessage.ULSHeader.wzProduct = productName;
            traceMessage.ULSHeader.wzCategory = categoryName;
            traceMessage.ULSHeader.wzMessage = message;
            traceMessage.ULSHeader.correlationID = correlationGuid;

            // The TraceEvent API isn't smart enough to ignore the extra null bytes for the message string, if it's shorter than the max size
            if (message.Length < NativeMethods.MESSAGE_BUFFER_SIZE)
            {
                ushort remainingBytes = (ushort)((NativeMethods.MESSAGE_BUFFER_SIZE - (message.Length + 1)) * sizeof(char));
                traceMessage.Header.Size -= remainingBytes;
                traceMessage.ULSHeader.Size -= remainingBytes;
            }

            // And finally, call the native method to log the error
            if (_hTraceLog != 0) NativeMethods.TraceEvent(_hTraceLog, ref traceMessage);
        }

        public static IUlsTraceLogger Instance
        {
            get { return _instance; }
        }
        /// <summary>
        /// The hosting process name, written into every entry as the executable and used as the
        /// default product name.
        /// </summary>
        private static readonly string _exeName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        /// <summary>
        /// Static initializers run in textual order, so _exeName is already set when this
        /// constructor reads it. The two declarations must keep this order.
        /// </summary>
        private static readonly UlsTraceLogger2007 _instance = new UlsTraceLogger2007();

        #region Native Equivalent

        /// <summary>
        /// This defines the verbosity of logging to trace (ULS) log using the TraceEvent native interop call.
        /// This corresponds to the SPDiagnosticsCategory.TraceSeverity defaults.
        /// Generally, product code should use the SPDiagnosticsCategory class.
        /// </summary>
        private enum TraceSeverity
        {
            Unassigned = 0,  // This event is logged with a default severity and should not be used explicitly
            CriticalEvent = 1,  // Severity intended to be used when critical conditions arise
            WarningEvent = 2,  // Severity intended to be used when warning conditions arise
            InformationEvent = 3,  // Severity intended to be used when informational conditions arise
            Exception = 4,  // An unhandled exception is traced using this severity by default
            Assert = 7,   // Assert conditions are logged using this severity
            Unexpected = 10,  // Default log severity ("Trace Logging Severity")
            Monitorable = 15,
            High = 20,
            Medium = 50,
            Verbose = 100
        }

        /// <summary>
        /// Implements the native WinAPI methods from the kernel utilized by the ULS controlCallback method.
        /// </summary>
        private static class NativeMethods
        {
            internal enum TraceFlags
            {
                TRACE_FLAG_START = 1,
                TRACE_FLAG_END = 2,
                TRACE_FLAG_MIDDLE = 3,
                TRACE_FLAG_ID_AS_ASCII = 4
            }

            internal const int TRACE_VERSION_CURRENT = 1;
            internal const int ERROR_SUCCESS = 0;
            internal const int ERROR_INVALID_PARAMETER = 87;
            internal const int WNODE_FLAG_TRACED_GUID = 0x00020000;
            /// <summary>
            /// Character capacity of the executable, product and category fields. Longer values are
            /// truncated when marshaled.
            /// </summary>
            internal const int MODULE_BUFFER_SIZE = 32;
            /// <summary>
            /// Character capacity of wzMessage. With CharSet.Unicode this is 1600 bytes, which is
            /// why the size arithmetic multiplies by sizeof(char).
            /// </summary>
            internal const int MESSAGE_BUFFER_SIZE = 800;

            /// <summary>
            /// Managed shape of the callback passed to RegisterTraceGuids. The pointer argument is
            /// the buffer size that the callback writes back.
            /// </summary>
            internal unsafe delegate uint EtwProc(WMIDPREQUESTCODE requestCode, IntPtr requestContext, uint* bufferSize, IntPtr buffer);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            internal static extern ulong GetTraceLoggerHandle([In] IntPtr Buffer);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            internal unsafe static extern uint RegisterTraceGuids([In] EtwProc cbFunc, [In] void* context, [In] ref Guid controlGuid, [In] uint guidCount, IntPtr guidReg, [In] string mofImagePath, [In] string mofResourceName, out ulong regHandle);

            [DllImport("advapi32.dll", SetLastError = true)]
            internal static extern uint TraceEvent([In] ulong traceHandle, [In] ref ULSTrace evnt);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            internal static extern uint UnregisterTraceGuids([In] ulong regHandle);

            /// <summary>
            /// TraceEvent reads this memory as the native event trace header. Fields must not be
            /// reordered, added or retyped.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            internal struct EVENT_TRACE_HEADER
            {
                internal ushort Size;
                internal ushort FieldTypeFlags;
                internal EVENT_TRACE_HEADER_CLASS Class;
                internal uint ThreadId;
                internal uint ProcessId;
                internal long TimeStamp;
                internal Guid Guid;
                internal uint ClientContext;
                internal uint Flags;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct EVENT_TRACE_HEADER_CLASS
            {
                internal byte Type;
                internal byte Level;
                internal ushort Version;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct ULSTrace
            {
                internal EVENT_TRACE_HEADER Header;
                internal ULSTraceHeader ULSHeader;
            }

            /// <summary>
            /// CharSet.Unicode makes each ByValTStr field an inline UTF-16 array of SizeConst
            /// characters. This gives the fixed size that the Size fields describe.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct ULSTraceHeader
            {
                internal ushort Size;
                internal uint dwVersion;
                internal uint Id;
                internal Guid correlationID;
                internal TraceFlags dwFlags;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MODULE_BUFFER_SIZE)]
                internal string wzExeName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MODULE_BUFFER_SIZE)]
                internal string wzProduct;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MODULE_BUFFER_SIZE)]
                internal string wzCategory;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MESSAGE_BUFFER_SIZE)]
                internal string wzMessage;
            }

            // The WMIDPREQUESTCODE values defined and explained @ http://msdn.microsoft.com/en-us/library/aa363737(VS.85).aspx
            internal enum WMIDPREQUESTCODE
            {
                WMI_GET_ALL_DATA = 0x00000000,
                WMI_GET_SINGLE_INSTANCE = 0x00000001,
                WMI_SET_SINGLE_INSTANCE = 0x00000002,
                WMI_SET_SINGLE_ITEM = 0x00000003,
                WMI_ENABLE_EVENTS = 0x00000004,
                WMI_DISABLE_EVENTS = 0x00000005,
                WMI_ENABLE_COLLECTION = 0x00000006,
                WMI_DISABLE_COLLECTION = 0x00000007,
                WMI_REGINFO = 0x00000008,
                WMI_EXECUTE_METHOD = 0x00000009
            }
        }
        #endregion
    }
}

/*
 * Owns the SQL Server virtual device set COM object through which a running backup or restore
 * statement and this service exchange data. Initialize creates the COM object and a named set,
 * retrying a few times when creation fails. Configure then waits for the server to open the set
 * and reads back the negotiated configuration. VDIVirtualDeviceWrapper opens the individual
 * devices through VirtualDeviceSet2. Abort signals a stop to the server and the device users, and
 * Dispose closes the set and releases the COM reference. Set and device names are derived from the
 * operation GUID, so OperationQuery can name the same devices in its T-SQL.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.VDI
{
    /// <summary>
    /// Class representing a SQL Server virtual device set and its COM wrapper.
    /// </summary>
    internal sealed class VDIVirtualDeviceSetWrapper : IDisposable
    {
        /// <summary>
        /// Null until Initialize succeeds, and null again after Dispose. Configure, Abort, Dispose
        /// and VDIVirtualDeviceWrapper.Open all check it before use.
        /// </summary>
        private IClientVirtualDeviceSet2 virtualDeviceSet2;
        /// <summary>
        /// Passed to CreateEx with only deviceCount set, then overwritten in place by
        /// GetConfiguration with the server's values.
        /// </summary>
        private VDConfig vdConfig;
        /// <summary>
        /// Assigned by Initialize from BuildVirtualDeviceSetName, so it is null before Initialize
        /// runs.
        /// </summary>
        private string virtualDeviceSetName;
        /// <summary>
        /// Once set, later Dispose or Close calls skip the COM close and release.
        /// </summary>
        private bool disposed;

        internal IClientVirtualDeviceSet2 VirtualDeviceSet2
        {
            get { return virtualDeviceSet2; }
        }

        internal string VirtualDeviceSetName
        {
            get { return virtualDeviceSetName; }
        }
        
        /// <summary>
        /// Class and interface identifiers passed to CoCreateInstance. They must match the
        /// registered virtual device COM server and the interface declared below.
        /// </summary>
        private readonly Guid CLSID_MSSQL_ClientVirtualDeviceSet = new Guid("40700425-0080-11d2-851f-00c04fc21759");
        private readonly Guid IID_IClientVirtualDeviceSet2 = new Guid("d0e6eb07-7a62-11d2-8573-00c04fc21759");
        /// <summary>
        /// Requests an in-process server, so the COM object is loaded into this service's own
        /// process.
        /// </summary>
        private const uint CLSCTX_INPROC_SERVER = 1;

        #region IClientVirtualDevice

        /// <summary>
        /// Per-device interface: GetCommand waits for the server's next I/O request and
        /// CompleteCommand reports its outcome. PreserveSig returns the HRESULT as the uint result
        /// instead of raising COMException, which lets PerformTransfer switch on the codes
        /// directly.
        /// </summary>
        [ComImport, Guid("40700424-0080-11d2-851f-00c04fc21759"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        SuppressUnmanagedCodeSecurity]
        internal interface IClientVirtualDevice
        {
            [PreserveSig, SuppressUnmanagedCodeSecurity]
            unsafe uint GetCommand(uint dwTimeOut, [Out] out VDIVirtualDeviceWrapper.VDC_Command* ppCmd);

            [PreserveSig, SuppressUnmanagedCodeSecurity]
            unsafe uint CompleteCommand(VDIVirtualDeviceWrapper.VDC_Command* ppCmd, uint dwCompletionCode, uint dwBytesTransferred, ulong dwlPosition);
        }

        #endregion

        #region IClientVirtualDeviceSet2
        
        /// <summary>
        /// InterfaceIsIUnknown binds methods by vtable slot, so the declaration order must match
        /// the native interface; reordering or dropping entries would call the wrong native method.
        /// Without PreserveSig, failing HRESULTs surface as COMException, which Initialize,
        /// Configure, Abort and Dispose inspect through ErrorCode.
        /// </summary>
        [ComImport, Guid("d0e6eb07-7a62-11d2-8573-00c04fc21759"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        SuppressUnmanagedCodeSecurity]
        internal interface IClientVirtualDeviceSet2
        {
            void Create([MarshalAs(UnmanagedType.LPWStr)] string lpName, [In] VDConfig config);
            void GetConfiguration(uint timeOut, [In, Out] ref VDConfig config);
            void OpenDevice([MarshalAs(UnmanagedType.LPWStr), In] string lpName, [Out] out VDIVirtualDeviceSetWrapper.IClientVirtualDevice ppVirtualDevice);
            void Close();
            void SignalAbort();
            void OpenInSecondary([MarshalAs(UnmanagedType.LPWStr), In] string lpSetName);
            void GetBufferHandle([In, Out] ref byte pBuffer, [In, Out] ref uint pBufferHandle);
            void MapBufferHandle(uint dwBuffer, [In, Out] ref byte ppBuffer);
            /// <summary>
            /// Initialize passes SqlServerInstanceName here; it may be null but is never an empty
            /// string.
            /// </summary>
            void CreateEx([MarshalAs(UnmanagedType.LPWStr), In] string lpInstanceName, [MarshalAs(UnmanagedType.LPWStr), In] string lpName, [In] ref VDConfig config);
            void OpenInSecondaryEx([MarshalAs(UnmanagedType.LPWStr), In] string lpSetName);
        }

        #endregion

        #region VDConfig

        /// <summary>
        ///     This structure contains virtual device set configuration parameters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal struct VDConfig
        {
            #region Variables Declaration

            /// <summary>
            /// Number of devices in the set. This value should be set by the client application before calling IClientVirtialDeviceSet::Create. The value returned from IClientVirtualDeviceSet2::GetConfiguration depends on whether there is a backup, restore or sqlvdi active.
            /// </summary>
            internal uint deviceCount;

            /// <summary>
            /// One or more of the flags from the VDC_Features group.
            /// </summary>
            internal uint features;

            /// <summary>
            /// Maximum number of bytes that an application will write before calling IClientVirtualDevice::GetCommand. A value of zero indicates no maximum.
            /// </summary>
            internal uint prefixZoneSize;

            /// <summary>
            /// Alignment (must be a power of two) for I/Os used during backup and restore operations. The client should not issue scatter-gather I/Os with a memory alignment smaller than this value.
            /// </summary>
            internal uint alignment;

            /// <summary>
            /// Minimum number of bytes that a client must write between soft file marks. This allows the device to batch writes between file marks. A value of zero allows file marks to appear after every 64KB. Note that every write is followed by a hard file mark, which may only occur after a buffered write request is satisfied. The write request size and the file mark interval should be small enough to guarantee that every byte is eventually written in a timely manner.
            /// </summary>
            internal uint softFileMarkBlockSize;

            /// <summary>
            /// Number of bytes the client should reserve before reaching end of media.
            /// </summary>
            internal uint EOMWarningSize;

            /// <summary>
            /// Communication timeout in MS since the client last called IClientVirtualDevice::GetCommand.
            /// </summary>
            internal uint serverTimeOut;
            
            /// <summary>
            /// This field is not used and is always zero.
            /// </summary>
            internal uint blockSize;
            
            /// <summary>
            /// This field is not used and is always 4.
            /// </summary>
            internal uint maxIODepth;
            
            /// <summary>
            /// This field is not used and is always zero.
            /// </summary>
            internal uint maxTransferSize;
            
            /// <summary>
            /// This field is not used and is always zero.
            /// </summary>
            internal uint bufferAreaSize;
            
            #endregion
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public VDIVirtualDeviceSetWrapper()
        {
        }

        #endregion

        #region Methods
        
        /// <summary>
        /// Initialize the virtual device set.
        /// </summary>
        internal void Initialize(InternalDatabaseOperationConfig operationConfig)
        {
            // An empty instance name is rejected up front, while null is allowed through to
            // CreateEx.
            if(operationConfig.SqlServerInstanceName != null &&
               operationConfig.SqlServerInstanceName.Length == 0)
            {
                throw new PBException(BackupServiceResources.Exception_InvalidSqlServerInstanceName);
            }

            vdConfig = new VDConfig();
            // Only the device count is filled in; every other field stays zero when CreateEx
            // receives the struct.
            vdConfig.deviceCount = (uint)operationConfig.NumberOfVirtualDevices;
            
            object coObject = null;
            // Makes up to six attempts. A PBException on attempts 0 to 4 releases the COM object,
            // waits one second and retries, and on the sixth attempt it is rethrown. A
            // COMException is never retried. The first attempt that completes without an exception
            // leaves through the break below.
            for (int i = 0; i < 6; ++i)
            {
                try
                {
                    Logger.Instance.Debug("Creating instance of virtual device set COM object...");
                    // A major version below 8 throws PBException, which the retry handler catches,
                    // so it fails only after five one-second waits.
                    if (operationConfig.SqlServerVersionMajor >= 8)
                    {
                        coObject = NativeMethods.CoCreateInstance(CLSID_MSSQL_ClientVirtualDeviceSet,
                                                                  null, CLSCTX_INPROC_SERVER,
                                                                  IID_IClientVirtualDeviceSet2);
                    }
                    else
                    {
                        throw new PBException(SharedResources.Exception_InvalidSqlServerVersion);
                    }
                    // A null result from CoCreateInstance is treated as a retryable failure.
                    if (coObject == null)
                    {
                        throw new PBException("Could not create virtual device set COM object!");
                    }

                    Logger.Instance.Debug("Creating virtual device set...");
                    // Guid.Empty makes BuildVirtualDeviceSetName throw PBException inside the
                    // loop, so that case is retried too before it fails.
                    virtualDeviceSetName = BuildVirtualDeviceSetName(operationConfig.OperationGuid);
                    string sqlServerInstanceName = operationConfig.SqlServerInstanceName;
                    if(operationConfig.SqlServerVersionMajor >= 8)
                    {
                        virtualDeviceSet2 = (IClientVirtualDeviceSet2)coObject;
                        // Any failure of CreateEx arrives as a COMException and ends the loop
                        // without a retry.
                        virtualDeviceSet2.CreateEx(sqlServerInstanceName, virtualDeviceSetName, ref vdConfig);
                    }
                }
                catch (PBException)
                {
                    if (i < 5)
                    {
                        if (coObject != null)
                        {
                            // Releases the object created in this attempt before the next attempt
                            // creates a new one.
                            Marshal.ReleaseComObject(coObject);
                        }
                        Logger.Instance.Debug("Retrying initialization of virtual device set...");
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        throw;
                    }
                    continue;
                }
                catch (COMException e)
                {
                    // Maps this code to a timeout message. Two other codes get the security
                    // message, which includes the hex code and the full server instance name, and
                    // a third gets the class-not-registered message. Every other COMException is
                    // rethrown unchanged.
                    if (e.ErrorCode == unchecked((int)0x80770003))
                    {
                        throw new PBException("Timeout initializing virtual device set.", e);
                    }
                    else if (e.ErrorCode == unchecked((int)0x80770007) ||
                            e.ErrorCode == unchecked((int)0x80770005))
                    {
                        throw new PBException(String.Format(BackupServiceResources.Exception_VDIInitialize_Security,
                                                            ((uint)e.ErrorCode).ToString("x"), operationConfig.CompleteServerInstanceName), e);
                    }
                    else if (e.ErrorCode == unchecked((int)0x80040154))
                    {
                        throw new PBException(String.Format(BackupServiceResources.Exception_VDIInitialize_ClassNotRegistered,
                                                            ((uint)e.ErrorCode).ToString("x")), e);
                    }
                    throw;
                }

                break;
            }
        }

        /// <summary>
        /// Configure the virtual device set and its devices.
        /// </summary>
        internal void Configure()
        {
            try
            {
                Logger.Instance.Debug("Configuring virtual device set...");

                // The setting is in seconds and GetConfiguration takes milliseconds; a value of 60
                // becomes 60000.
                uint timeOut = (uint)(BackupServer.Instance.ServiceConfig.VdiConfigurationTimeout * 1000);
                Logger.Instance.Debug(String.Format("VDI configuration timeout: {0} seconds", BackupServer.Instance.ServiceConfig.VdiConfigurationTimeout));

                if (virtualDeviceSet2 != null)
                {
                    // Waits at most timeOut milliseconds for the server to open the set; on return
                    // vdConfig holds the server's configuration.
                    virtualDeviceSet2.GetConfiguration(timeOut, ref vdConfig);
                }
                else
                {
                    throw new PBException(BackupServiceResources.Exception_InvalidVirtualDeviceSet);
                }
            }
            catch (COMException e)
            {
                // A timeout is reported with its hex code, and every other COMException is wrapped
                // with the generic configure message. The PBException for a missing set is not
                // caught here.
                if (e.ErrorCode == unchecked((int)0x80770003))
                {
                    throw new PBException(String.Format("Timeout configuring virtual device set.  (COM error code {0})", 
                        ((uint)e.ErrorCode).ToString("x")), e);
                }
                throw new PBException(String.Format(BackupServiceResources.Exception_VirtualDeviceSetConfigure + "  (COM error code {0})", 
                        ((uint)e.ErrorCode).ToString("x")), e);
            }
        }

        /// <summary>
        /// Abort the virtual device set.
        /// </summary>
        internal void Abort()
        {
            // Abort may be called repeatedly or after the set is closed. The two codes logged as
            // already aborted or closed are swallowed, and any other COM failure becomes a
            // PBException.
            try
            {
                Logger.Instance.Debug("Aborting virtual device set...");

                if (virtualDeviceSet2 != null)
                {
                    // Abort the virtual device set.
                    virtualDeviceSet2.SignalAbort();
                }
                else
                {
                    Logger.Instance.Debug("Virtual device set not available to abort!");
                }
            }
            catch (COMException e)
            {
                if (e.ErrorCode == unchecked((int)0x8077000C) || e.ErrorCode == unchecked((int)0x80770002))
                {
                    Logger.Instance.Debug("Virtual device set has already been aborted or closed!");
                }
                else
                {
                    throw new PBException(String.Format("Could not abort virtual device set.  (COM error code {0})", 
                        ((uint)e.ErrorCode).ToString("x")), e);
                }

            }
        }

        /// <summary>
        /// </summary>
        internal static string BuildVirtualDeviceSetName(Guid operationGuid)
        {
            // The name is a fixed prefix, a dot and the GUID in its default hyphenated form. An
            // empty GUID throws, so every operation needs a real GUID.
            StringBuilder vdsNameBuilder = new StringBuilder();
            vdsNameBuilder.Append("Dorvetro");
            vdsNameBuilder.Append(".");
            if(operationGuid == Guid.Empty)
            {
                throw new PBException(BackupServiceResources.Exception_ConstructVirtualDeviceSetName);
            }
            vdsNameBuilder.Append(operationGuid);

            return vdsNameBuilder.ToString();
        }

        /// <summary>
        /// </summary>
        internal static string BuildVirtualDeviceName(Guid operationGuid, string databaseName, int virtualDeviceNumber)
        {
            // databaseName is only checked for null and does not appear in the name, so all
            // devices of one operation differ only by their number suffix.
            if(databaseName == null)
            {
                throw new PBException(BackupServiceResources.Exception_ConstructVirtualDeviceSetName);
            }

            StringBuilder vdNameBuilder = new StringBuilder();
            vdNameBuilder.Append(BuildVirtualDeviceSetName(operationGuid));
            // Virtual device number 0 will not have a suffix.
            if(virtualDeviceNumber > 0)
            {
                vdNameBuilder.Append(".");
                vdNameBuilder.Append(virtualDeviceNumber);
            }

            return vdNameBuilder.ToString();
        }

        #endregion

        #region IDispose implementation
        /// <summary>
        /// </summary>
        public void Dispose()
        {
            // Closes and releases the set, then suppresses the finalizer, which has nothing left
            // to do.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// </summary>
        private void Dispose(bool disposing)
        {
            // The COM Close call runs only on an explicit Dispose; the finalizer path only
            // releases the reference.
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        Logger.Instance.Debug("Closing virtual device set...");

                        if (virtualDeviceSet2 != null)
                        {
                            // Close failures with the codes logged as already aborted or closed
                            // are swallowed. Any other failure throws before the release below,
                            // leaving disposed false so a later Dispose tries again.
                            virtualDeviceSet2.Close();
                        }
                        else
                        {
                            Logger.Instance.Debug("Virtual device set not available to close!");
                        }
                    }
                    catch (COMException e)
                    {
                        if (e.ErrorCode == unchecked((int)0x80770004))
                        {
                            Logger.Instance.Debug("Virtual device set has already been aborted or closed!");
                        }
                        else if (e.ErrorCode == unchecked((int)0x8077000C) || e.ErrorCode == unchecked((int)0x80770002))
                        {
                            Logger.Instance.Debug("Virtual device set has already been aborted or closed!");
                        }
                        else
                        {
                            throw new PBException(String.Format("Could not close virtual device set.  (COM error code {0})", 
                                ((uint)e.ErrorCode).ToString("x")), e);
                        }
                    }
                }
                if (virtualDeviceSet2 != null)
                {
                    // Drops the runtime wrapper's references to the native set at once rather than
                    // at a later garbage collection. Nulling the field makes a later Configure
                    // throw and a later Abort only log.
                    Marshal.FinalReleaseComObject(virtualDeviceSet2);
                    virtualDeviceSet2 = null;
                }

            }
            disposed = true;
        }
        
        /// <summary>
        /// </summary>
        ~VDIVirtualDeviceSetWrapper()
        {
            // Finalizer path: passes false, so only the COM reference is released and no Close
            // call is made.
            Dispose(false);
        }

        /// <summary>
        /// Close this virtual device set.
        /// </summary>
        public void Close()
        {
            // Alias for Dispose, with the same single-use behaviour.
            Dispose();
        }
        #endregion
    }
}

/*
 * Wraps one virtual device of a set and moves data between it and a compression stream, one server
 * command per PerformTransfer call. Open finds the device under the same name OperationQuery put
 * in the T-SQL, using the set held by VDIVirtualDeviceSetWrapper. Each PerformTransfer waits for
 * the next command, copies its buffer to or from the caller's managed buffer and the stream, then
 * completes the command. The returned TransferDeviceCode tells the caller whether to continue,
 * stop after an abort, or stop because the server closed the device. The caller's buffer must be
 * at least as large as any command size the server sends.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

using Melretro.Dorvetro.Service.Backup.Database;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.VDI
{
    /// <summary>
    /// Class representing a SQL Server virtual device and its COM wrapper.
    /// </summary>
    internal sealed class VDIVirtualDeviceWrapper : IDisposable
    {
        /// <summary>
        /// Set by Open; null before Open and again after Dispose, and PerformTransfer needs it
        /// non-null.
        /// </summary>
        private VDIVirtualDeviceSetWrapper.IClientVirtualDevice virtualDevice;
        /// <summary>
        /// Supplies the EngineError flag checked while waiting for commands, and the base stream
        /// closed on flush.
        /// </summary>
        private readonly BackupEngine backupEngine;
        /// <summary>
        /// Picks this device's name suffix; device 0 has no suffix.
        /// </summary>
        private readonly int virtualDeviceNumber;
        private bool disposed;
        
        internal VDIVirtualDeviceSetWrapper.IClientVirtualDevice VirtualDevice
        {
            get { return virtualDevice; }
        }

        #region VDCommands

        /// <summary>
        /// This enumerated type contains the possible values for the commandCode field in the VDC_Command structure.
        /// </summary>
        private enum VDCommands : uint
        {
            /// <summary>
            /// Read from this device.
            /// </summary>
            VDC_Read = 1,

            /// <summary>
            /// Write to this device.
            /// </summary>
            VDC_Write = 2,

            /// <summary>
            /// Zero out the number of bytes specified in the size member.
            /// </summary>
            VDC_ClearError = 3,

            /// <summary>
            /// Reset the position of this device. 
            /// </summary>
            VDC_Rewind = 4,

            /// <summary>
            /// This command is obsolete and is not used.
            /// </summary>
            VDC_WriteMark = 5,

            /// <summary>
            /// This command is obsolete and is not used.
            /// </summary>
            VDC_SkipMarks = 6,

            /// <summary>
            /// This command is obsolete and is not used.
            /// </summary>
            VDC_SkipBlocks = 7,

            /// <summary>
            /// This command is obsolete and is not used.
            /// </summary>
            VDC_Load = 8,

            /// <summary>
            /// This command is obsolete and is not used.
            /// </summary>
            VDC_GetPosition = 9,

            /// <summary>
            /// This command is obsolete and is not used.
            /// </summary>
            VDC_SetPosition = 10,

            /// <summary>
            /// This command is obsolete and is not use.d
            /// </summary>
            VDC_Discard = 11,

            /// <summary>
            /// Flush buffered data to this device.
            /// </summary>
            VDC_Flush = 12
        }
        #endregion

        #region Win32Error

        /// <summary>
        /// These are the possible error return values from VDCommands.
        /// </summary>
        private enum Win32Error : uint
        {
            /// <summary>
            /// Command succeeded.
            /// </summary>
            ERROR_SUCCESS = 0,
            
            /// <summary>
            /// Command not supported.
            /// </summary>
	        ERROR_NOT_SUPPORTED	= 80,
        }
        #endregion

        #region VDC_Command

        /// <summary>
        /// This structure is returned in ppCmd after a call to IClientVirtualDevice::GetCommand.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal struct VDC_Command
        {
            #region Variables Declaration

            /// <summary>
            /// Read or write operation.
            /// </summary>
            internal uint commandCode;
            
            /// <summary>
            /// Size in bytes of the buffer pointed to by the buffer member.
            /// </summary>
            internal uint size;
            
            /// <summary>
            /// Always zero
            /// </summary>
            internal ulong position;
            
            /// <summary>
            /// Pointer to the buffer
            /// </summary>
            internal IntPtr buffer;
            #endregion
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Constructs a <see cref="VDIVirtualDeviceWrapper"/> object.
        /// </summary>
        internal VDIVirtualDeviceWrapper(int virtualDeviceNumber, BackupEngine backupEngine)
        {
            this.virtualDeviceNumber = virtualDeviceNumber;
            this.backupEngine = backupEngine;
        }
        
        #endregion

        #region Methods
        /// <summary>
        /// </summary>
        internal void Open(VDIVirtualDeviceSetWrapper vdsWrapper, Guid operationGuid, string databaseName)
        {
            // Construct virtual device name.
            string virtualDeviceName = VDIVirtualDeviceSetWrapper.BuildVirtualDeviceName(operationGuid, databaseName, virtualDeviceNumber);

            Logger.Instance.Debug(String.Format ("Opening virtual device {0}", virtualDeviceName));
            // A set that was never initialized or is already disposed gives PBException. A
            // COMException from OpenDevice propagates unchanged.
            if (vdsWrapper.VirtualDeviceSet2 != null)
            {
                vdsWrapper.VirtualDeviceSet2.OpenDevice(virtualDeviceName, out virtualDevice);
            }
            else
            {
                throw new PBException(BackupServiceResources.Exception_InvalidVirtualDeviceSet);
            }
        }

        /// <summary>
        /// Performs the requested READ or WRITE operation to/from the compression stream
        /// </summary>
        internal unsafe TransferDeviceCode PerformTransfer(Compression.CompressionBaseStream compressionStream, byte[] buffer)
        {
            // Stays Success unless a command handler changes it. Abort and Close are returned
            // directly from the status checks instead.
            TransferDeviceCode retVal = TransferDeviceCode.Success;

            // Repeat this loop until we get a command or receive an abort from DorveTro, 
            // a VDI error, or sql server itself.
            bool validCommand = false;
            VDC_Command* command;
            uint returnCode;
            do
            {
                // Get the command from SQL Server.  Block for 30 seconds before returning to check whether
                // the operation is still active and continue if it is.
                returnCode = virtualDevice.GetCommand(30000, out command);

                // A zero status means a command arrived and command points at it; only then does
                // the loop end.
                const uint DONT_HANDLE_ERROR = 0;
                switch (returnCode)
                {
                    case DONT_HANDLE_ERROR:   //  no erro, valid VDI command
                        validCommand = true;
                        break;

                    // Each pass waits at most 30000 ms. If the wait ends with no command and
                    // EngineError is false, the loop waits again for as long as the server stays
                    // idle.
                    case 0x80770003:
                        // Nothing to do here, just loop around and check if we've aborted.
                        if (backupEngine.ParentOperation.EngineError)
                            // We got an abort from DorveTro.
                            return TransferDeviceCode.Abort;
                        break;

                    case 0x80770004:
                        // We got a VDI error or abort.
                        return TransferDeviceCode.Abort;

                    case 0x8077000E:
                        // SQL Sever has closed the virtual device, end the backup.
                        return TransferDeviceCode.Close;

                    // Unknown statuses throw without calling CompleteCommand, since no command was
                    // received.
                    default:
                        // We got a weird return code at this point.
                        throw new PBException(String.Format("Return code {0} from GetCommand not recognized", returnCode));
                }
            } while (!validCommand);

            // Every branch below sets completionCode before CompleteCommand is called.
            uint completionCode;
            uint transferred = command->size;
            switch (command->commandCode)
            {
                case (uint)VDCommands.VDC_Write:
                    // The size is copied from the command as uint to int; if the managed buffer is
                    // shorter than size, Marshal.Copy throws.
                    int size = (int)command->size;
                    
                    // Copy the data written by SQL Server into buffer and pass it to the stream.
                    Marshal.Copy(command->buffer, buffer, 0, size);
                    // Backup direction: the server writes, and the bytes go into the compression
                    // stream.
                    compressionStream.Write(buffer, 0, size);
                    
                    completionCode = (uint)Win32Error.ERROR_SUCCESS;
                    retVal = TransferDeviceCode.Success;
                    break;
                
                case (uint)VDCommands.VDC_Flush:
                    // Closes the compression stream before the engine's base stream, so anything
                    // written while the compression stream closes reaches the base stream first.
                    compressionStream.Close();
                    backupEngine.CloseBaseStream();

                    completionCode = (uint)Win32Error.ERROR_SUCCESS;
                    // This command is issued by SQL Server when closing the virtual device and
                    // will be followed by a return code of VD_E_CLOSE_IN_PROGRESS from GetCommand.
                    retVal = TransferDeviceCode.Success;
                    break;

                case (uint)VDCommands.VDC_Read:
                    // Fill the device buffer with data from the stream.
                    size = (int)command->size;
                    // Restore direction: size bytes of the managed buffer are copied into the
                    // server's buffer.
                    int total = FileIOHelper.ReadUpTo(compressionStream, buffer, 0, size);

                    Marshal.Copy(buffer, 0, command->buffer, total);
                    transferred = (uint)total;

                    completionCode = (uint)Win32Error.ERROR_SUCCESS;
                    retVal = TransferDeviceCode.Success;
                    break;
                
                // ClearError moves no data and is acknowledged with success.
                case (uint)VDCommands.VDC_ClearError:
                    completionCode = (uint) Win32Error.ERROR_SUCCESS;
                    retVal = TransferDeviceCode.Success;
                    break;

                default:
                    // Unrecognized command (not supposed to happen).
                    completionCode = (uint)Win32Error.ERROR_NOT_SUPPORTED;
                    // The server receives ERROR_NOT_SUPPORTED for this command, while the caller
                    // still gets Success and continues.
                    retVal = TransferDeviceCode.Success;
                    break;
            }

            // Let SQL Server know that the command has been processed.
            uint vdiErrorCode = virtualDevice.CompleteCommand(command, completionCode, transferred, 0);

            // A zero completion status returns the result chosen above. Two statuses map to Abort
            // and Close, and any other status throws below.
            switch (vdiErrorCode)
            {
                case 0:
                    return retVal;

                case 0x80770004: // we got an error or abort from SQL
                    return TransferDeviceCode.Abort;

                case 0x8077000C:
                    // SQL Sever has closed the virtual device, end the backup.
                    return TransferDeviceCode.Close;
            }

            throw new PBException("Could not complete VDI command");
        }

        #endregion

        #region IDispose implementation
        /// <summary>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Both the explicit and finalizer paths release the COM reference; no separate close
            // call is made for a device.
            if (!disposed)
            {
                if (virtualDevice != null)
                {
                    Marshal.FinalReleaseComObject(VirtualDevice);
                    virtualDevice = null;
                }
            }
            disposed = true;
        }
        
        /// <summary>
        /// </summary>
        ~VDIVirtualDeviceWrapper()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Close this virtual device.
        /// </summary>
        public void Close()
        {
            // Alias for Dispose; after it runs the device can no longer transfer.
            Dispose();
        }
        #endregion
    }
}

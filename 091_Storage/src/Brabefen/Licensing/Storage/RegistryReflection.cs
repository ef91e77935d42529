/*
 * Opens and creates Windows registry subkeys across the 32-bit and 64-bit registry views and
 * returns them as managed RegistryKey objects. ReadRegistryKeyValue uses only the managed API and
 * tries one view after another. _openSubKey and _createSubKey go through advapi32 instead: they
 * take the native handle out of a parent RegistryKey by reading its private "hkey" field, call
 * RegOpenKeyEx or RegCreateKeyEx, and wrap the raw handle they get back in a new RegistryKey
 * through private constructors. _createSubKey calls _openSubKey when the create call hands back a
 * nonzero handle.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

using Microsoft.Win32;

namespace Brabefen.Licensing.Storage
{
    public class RegistryReflection
    {
        #region MemberTypes

        /// <summary>
        /// Flags for the dwOptions argument of RegCreateKeyEx; _createSubKey passes only
        /// NonVolatile.
        /// </summary>
        [Flags]
        private enum RegOption
        {
            NonVolatile = 0,
            Volatile = 1,
            CreateLink = 2,
            BackupRestore = 4,
            OpenLink = 8,
        }

        /// <summary>
        /// Access mask bits for samDesired; the WOW64 bits pick the 64-bit or 32-bit registry view
        /// and are OR-ed onto an access right.
        /// </summary>
        [Flags]
        private enum RegSAM
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        /// <summary>
        /// _openSubKey uses ReadKey as the access mask for a read-only open and WriteKey when
        /// writable is true.
        /// </summary>
        public enum RegistryRights
        {
            ReadKey = 0x00020019,
            WriteKey = 0x00020006
        }

        /// <summary>
        /// Disposition written by RegCreateKeyEx, telling whether the key was newly created or
        /// already existed.
        /// </summary>
        private enum RegResult
        {
            CreatedNewKey = 0x00000001,
            OpenedExistingKey = 0x00000002
        }

        /// <summary>
        /// OR-ed into the access mask by _openSubKey; None adds no view flag, so the process's own
        /// view applies.
        /// </summary>
        public enum RegWow64Options
        {
            None = 0,
            KEY_WOW64_64KEY = 0x0100,
            KEY_WOW64_32KEY = 0x0200
        }


        #endregion


        #region IMethod

        /// <summary>
        /// Returns 0 (ERROR_SUCCESS) on success and writes the opened handle to phkResult;
        /// _openSubKey checks only for that zero.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int ulOptions, int samDesired, out int phkResult);


        /// <summary>
        /// _createSubKey does not read this return code; it branches on the handle written to
        /// phkResult.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCreateKeyEx(int hKey, string lpSubKey,
            int Reserved, string lpClass, RegOption dwOptions, RegSAM samDesired,
            SECURITY_ATTRIBUTES lpSecurityAttributes, out int phkResult,
            out RegResult lpdwDisposition);

        #endregion


        #region Methods


        /// <summary>
        /// Each view is tried in turn, 32-bit, then 64-bit, then Default, and the first one
        /// containing the subkey wins, always opened writable. The first OpenSubKey call sits
        /// outside the try, so an exception from it reaches the caller instead of being traced.
        /// </summary>
        public static RegistryKey ReadRegistryKeyValue(RegistryHive hive, string RegistryBase)
        {

            RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32).OpenSubKey(RegistryBase, true);
            try
            {
                if (key == null)
                {
                    key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(RegistryBase, true);
                    if (key == null)
                    {
                        key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(RegistryBase, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception in the second or third attempt, key is still null and null is
                // returned.
                Trace.WriteLine(ex);
            }

            return key;

        }

        /// <summary>
        /// Returns null for a null parent, a zero parent handle or a nonzero RegOpenKeyEx result.
        /// Example mask: writable with KEY_WOW64_64KEY gives 0x20006 | 0x100 = 0x20106.
        /// </summary>
        public static RegistryKey _openSubKey(RegistryKey parentKey, string subKeyName, bool writable, RegWow64Options options)
        {
            if (parentKey == null)
            {
                return null;
            }

            IntPtr parentHandle = _getRegistryKeyHandle(parentKey);
            if (parentHandle == IntPtr.Zero)
            {
                return null;
            }

            int result = (int)RegistryRights.ReadKey;
            if (writable)
            {
                result = (int)RegistryRights.WriteKey;
            }

            int subKeyHandle;
            if (0 == RegOpenKeyEx(parentHandle, subKeyName, 0, result | (int)options, out subKeyHandle))
            {
                // ownsHandle is false, so disposing the returned key does not close the native
                // handle.
                RegistryKey subKey= _pointerToRegistryKey((IntPtr)subKeyHandle, writable, false);
                return subKey;
            }

            return null;
        }


        /// <summary>
        /// Requests the subkey in the 64-bit view, passing WOW64_64Key as the whole access mask,
        /// and returns null for a null parent or zero parent handle.
        /// </summary>
        public static RegistryKey _createSubKey(RegistryKey parentKey, string subKeyName)
        {
            if (parentKey == null)
            {
                return null;
            }

            IntPtr parentHandle = _getRegistryKeyHandle(parentKey);
            if (parentHandle == IntPtr.Zero)
            {
                return null;
            }

            int subKeyHandle = 0;
            RegResult subKeyStatus = RegResult.CreatedNewKey;
            // Passed with nLength left at 0 and no security descriptor.
            SECURITY_ATTRIBUTES security = new SECURITY_ATTRIBUTES();

            RegCreateKeyEx((int)parentHandle, subKeyName, 0, null,
               RegOption.NonVolatile, RegSAM.WOW64_64Key, security,
               out subKeyHandle, out subKeyStatus);

            RegistryKey subKey= null;
            // A zero handle is wrapped directly as a read-only key; any other handle leads to
            // reopening the subkey by name, writable, in the 64-bit view.
            if (subKeyHandle == 0)
            {
                subKey = _pointerToRegistryKey((IntPtr)subKeyHandle, false, false);
            }
            else
            {
                subKey = _openSubKey(parentKey, subKeyName, true, RegWow64Options.KEY_WOW64_64KEY); 
            }

            return subKey;
        }

        /// <summary>
        /// Reads RegistryKey's private "hkey" SafeHandle; DangerousGetHandle returns the raw value
        /// without adding a reference, so the pointer is only valid while parentKey stays open.
        /// </summary>
        private static IntPtr _getRegistryKeyHandle(RegistryKey registryKey)
        {
            Type type = typeof(RegistryKey);

            FieldInfo keyHandle = type.GetField("hkey", BindingFlags.NonPublic | BindingFlags.Instance);

            SafeHandle safeHandle = (SafeHandle)keyHandle.GetValue(registryKey);

            IntPtr pointer = safeHandle.DangerousGetHandle();

            return pointer;
        }


        /// <summary>
        /// Builds a SafeRegistryHandle and then a RegistryKey through their non-public
        /// constructors; if a type or constructor is not found or invocation fails, the exception
        /// is traced and null is returned.
        /// </summary>
        private static RegistryKey _pointerToRegistryKey(IntPtr hKey, bool writable, bool ownsHandle)
        {
            try
            {
                // Create a SafeHandles.SafeRegistryHandle from this pointer - this is a private class
                BindingFlags privateConstructors = BindingFlags.Instance | BindingFlags.NonPublic;
                Type safeRegistryHandleType = typeof(Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
                Type[] safeRegistryHandleConstructorTypes = new Type[] { typeof(IntPtr), typeof(Boolean) };
                ConstructorInfo safeRegistryHandleConstructor = safeRegistryHandleType.GetConstructor(privateConstructors, null, safeRegistryHandleConstructorTypes, null);
                Object safeHandle = safeRegistryHandleConstructor.Invoke(new Object[] { hKey, ownsHandle });

                // Create a new Registry key using the private constructor using the SafeRegistryHandle - this
                // should map the raw handle into a .Net RegistryKey class.
                Type registryKeyType = typeof(Microsoft.Win32.RegistryKey);
                Type[] registryKeyConstructorTypes = new Type[] { safeRegistryHandleType, typeof(Boolean) };
                ConstructorInfo registryKeyConstructor = registryKeyType.GetConstructor(privateConstructors, null, registryKeyConstructorTypes, null);
                RegistryKey result = (RegistryKey)registryKeyConstructor.Invoke(new Object[] { safeHandle, writable });


                return result;
            }
            catch (Exception err)
            {
                Trace.WriteLine(err);
            }

            return null;

        }


        #endregion

        /// <summary>
        /// Sequential layout matching the native SECURITY_ATTRIBUTES: a length, a descriptor
        /// pointer and a BOOL marshaled as four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bInheritHandle;
        }
    }
}

/*
 * Declares the MSMQ COM management interface so that managed code can read a queue's message
 * count; Init takes a machine, path or format name before MessageCount is read.
 */
namespace MSMQ
{

    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// TypeIdentifier marks an embedded interop type that is matched by this Guid.
    /// </summary>
    [Guid("BE5F0241-E489-4957-8CC4-A452FCF3E23E"), TypeIdentifier, ComImport, DefaultMember("Init")]
    public interface IMSMQManagement
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
        void Init([Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Machine, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object PathName, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object FormatName);

        [DispId(3)]
        int MessageCount { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}

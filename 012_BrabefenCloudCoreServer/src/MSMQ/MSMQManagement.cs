namespace MSMQ
{
    using System.Runtime.InteropServices;

    /// <summary>The MSMQ management COM class (mqoa.dll), seen through its default interface.</summary>
    [ComImport, Guid("BE5F0241-E489-4957-8CC4-A452FCF3E23E")]
    public interface MSMQManagement : IMSMQManagement
    {
    }
}

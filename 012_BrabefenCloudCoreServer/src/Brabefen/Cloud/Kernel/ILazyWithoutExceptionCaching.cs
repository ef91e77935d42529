namespace Brabefen.Cloud.Kernel
{
    /// <summary>A lazy value whose factory runs again after it failed.</summary>
    public interface ILazyWithoutExceptionCaching<T>
    {
        T Value { get; }
    }
}

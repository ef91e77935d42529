/*
 * Hands out an IAzureContainerInstance for each integer id and exposes a CanDelete flag.
 */
namespace Brabefen.Azure
{
    public interface IAzureContainerFactory
    {
        bool CanDelete { get; }

        IAzureContainerInstance NewInstance(int id);
    }
}

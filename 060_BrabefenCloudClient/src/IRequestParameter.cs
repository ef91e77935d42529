namespace Brabefen.Cloud.Client
{
    public interface IRequestParameter
    {
    }
}

namespace Brabefen.Explorer
{
    public enum ConnectionStatus
    {
        Connected,
        Invalid,
        Unavailable
    }
}

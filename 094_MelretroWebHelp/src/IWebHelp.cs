namespace Melretro.WebHelp
{
    /// <summary>
    /// Interface to connect to webhelp remotely.
    /// </summary>
    internal interface IWebHelp
    {
        long ShowWebHelp(string url);
    }
}

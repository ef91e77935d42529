using System;

namespace Melretro.Dorvetro.Application.ManagementModels.Utility
{
  public static class EventHelper
  {
    /// <summary>
    /// Wrapper to make the pattern of raising an event (invoke only if handlers have been attached) easier to implement.
    /// </summary>
    /// 
    /// <typeparam name="T">The EventArgs type for the specific event.</typeparam>
    /// <param name="handler">The delegate for the event.</param>
    /// <param name="sender">The object firing the event.</param>
    /// <param name="eventArgs">The EventArgs (or derived class) for the specific event.</param>
    public static void Raise<T>(EventHandler<T> handler, object sender, T eventArgs) where T : EventArgs
    {
      if (handler != null)
      {
        handler(sender, eventArgs);
      }
    }

    /// <summary>
    /// Wrapper to make the pattern of raising an event (invoke only if handlers have been attached) easier to implement.
    /// </summary>
    /// 
    /// <param name="handler">The delegate for the event.</param>
    /// <param name="sender">The object firing the event.</param>
    /// <param name="eventArgs">The EventArgs (or derived class) for the specific event.</param>
    public static void Raise(EventHandler handler, object sender, EventArgs eventArgs)
    {
      if (handler != null)
      {
        handler(sender, eventArgs);
      }
    }
  }
}

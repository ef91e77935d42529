/*
 * Joins an exception's message with those of its nested inner exceptions by recursing down the
 * InnerException chain; each message ends with two newlines, and null gives an empty string.
 */
using System;
using System.Text;

namespace Melretro.Dorvetro.Application.ManagementModels.Utility
{
  public static class ExceptionHelper
  {
    public static string GetAllMessages(Exception e)
    {
      if (e == null) return string.Empty;
      StringBuilder messages = new StringBuilder();

      messages.Append(e.Message);
      messages.Append(Environment.NewLine);
      messages.Append(Environment.NewLine);
      if (e.InnerException != null)
      {
        messages.Append(GetAllMessages(e.InnerException));
      }

      return messages.ToString();
    }
  }
}

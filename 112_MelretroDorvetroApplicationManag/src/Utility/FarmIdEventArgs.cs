/*
 * Event arguments carrying a farm Guid, set by the constructor and writable afterwards.
 */
using System;

namespace Melretro.Dorvetro.Application.ManagementModels.Utility
{
  public class FarmIdEventArgs : EventArgs
  {
    public Guid FarmId { get; set; }

    public FarmIdEventArgs(Guid farmId)
    {
      FarmId = farmId;
    }
  }
}

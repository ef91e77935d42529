/*
 * Calls SharePoint's non-public static
 * SPServiceApplication.UpdateApplicationsOnDependantProcessIdentityChanged for the local farm
 * through reflection; the class wraps no instance.
 */
namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
  using System;
  using Microsoft.SharePoint.Administration;

  internal class SPServiceApplication : UnmangedObject
  {
    #region "Static Methods"

    internal static void UpdateApplicationsOnDependantProcessIdentityChanged()
    {
      CallStaticMethod(typeof(Microsoft.SharePoint.Administration.SPServiceApplication), 
        "UpdateApplicationsOnDependantProcessIdentityChanged", new object[] { SPFarm.Local });
    }

    #endregion

    /// <summary>
    /// There is no object to wrap, so Instance always throws.
    /// </summary>
    internal override object Instance
    {
      get { throw new NotSupportedException(); }
    }
  }
}

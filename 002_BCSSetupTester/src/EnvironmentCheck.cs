using Microsoft.SharePoint.Administration;

namespace BCSSetupTester
{
    public static class EnvironmentCheck
    {
        /// <summary>True when this machine belongs to a SharePoint 2010 (build 14) farm.</summary>
        public static bool SharePoint2010Available()
        {
            var farm = SPFarm.Local;
            return farm != null && farm.BuildVersion.Major == 14;
        }
    }
}

/*
 * Picks the trace logger for the farm's SharePoint major version once, in the static constructor:
 * 12 uses the 2007 logger and 14, 15 and 16 use the 2010 one. Any other version, 13 included,
 * throws NotSupportedException. That surfaces as a TypeInitializationException on every use of
 * UlsOps.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public static class UlsOps
    {
        static UlsOps()
        {
            switch (SPFarm.Local.BuildVersion.Major)
            {
                case 12:
                    _logger = UlsTraceLogger2007.Instance;
                    break;
                case 14:
                    _logger = UlsTraceLogger2010.Instance;
                    break;
                case 15:
                case 16:
                    _logger = UlsTraceLogger2010.Instance;
                    break;
                case 13:
                default:
                    throw new NotSupportedException();
            }
        }

        private static IUlsTraceLogger _logger;

        public static IUlsTraceLogger Log
        {
            get { return _logger; }
        }

    }
}

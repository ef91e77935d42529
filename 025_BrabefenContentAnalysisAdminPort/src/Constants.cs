/*
 * Holds the fixed application identifier Guid used by the portal.
 */
using System;

namespace Brabefen.ContentAnalysis.Admin.Portal
{
    public static  class Constants
    {
        public static readonly Guid AppId = new Guid("e3056df0-d42c-4bc0-b0c8-2157eaa9f105");
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Compute.Tracking;

namespace Brabefen.Cloud.Core.Server.Interfaces.Compute
{
    public delegate void MilestoneStartedHandler(string milestone);

    public delegate void MilestoneCompletedHandler(string milestone);
}

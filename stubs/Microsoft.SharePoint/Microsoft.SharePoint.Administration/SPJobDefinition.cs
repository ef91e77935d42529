// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A timer job definition, registered in the local farm's timer service.</summary>
    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Service = service;
            Server = server;
            LockType = lockType;
        }

        public string Title { get; set; }
        public SPService Service { get; private set; }
        public SPServer Server { get; private set; }
        public SPJobLockType LockType { get; private set; }
        public SPSchedule Schedule { get; set; }

        /// <summary>The service (or web application) the job was provisioned on.</summary>
        public SPPersistedObject Parent { get { return Service; } }

        /// <summary>Saves the definition; ensure (create when missing) is what <see cref="Update()"/> does here.</summary>
        public void Update(bool ensure) { Update(); }

        /// <summary>Saves the definition: registers it in its timer service (the local farm's when none was given).</summary>
        public override void Update()
        {
            var timerService = Service as SPTimerService ?? (SPFarm.Local == null ? null : SPFarm.Local.TimerService);
            if (timerService != null && !timerService.JobDefinitions.Contains(this)) timerService.JobDefinitions.Add(this);
        }

        /// <summary>Removes the definition from the local farm's timer service.</summary>
        public void Delete()
        {
            if (SPFarm.Local != null) SPFarm.Local.TimerService.JobDefinitions.Remove(this);
        }

        /// <summary>Runs the job at once, in this process: the timer service of this in-memory farm runs nothing itself.</summary>
        public void RunNow() { Execute(Guid.Empty); }

        /// <summary>The job's work; a derived job overrides it.</summary>
        public virtual void Execute(Guid targetInstanceId) { }
    }
}

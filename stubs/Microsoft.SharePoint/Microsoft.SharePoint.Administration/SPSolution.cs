// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// A farm solution. Deploying and retracting run at once here (no timer job stays pending), so JobExists is
    /// false after each call and LastOperationResult tells how it went. While deployed, its features are installed in the farm.
    /// </summary>
    public class SPSolution
    {
        private readonly SPSolutionCollection m_solutions;

        internal SPSolution(SPSolutionCollection solutions, Guid id, string name, bool containsWebApplicationResource)
        {
            m_solutions = solutions;
            Id = id;
            Name = name;
            ContainsWebApplicationResource = containsWebApplicationResource;
            DeployedWebApplications = new Collection<SPWebApplication>();
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get { return Name; } }
        public bool ContainsWebApplicationResource { get; private set; }
        public bool Deployed { get; private set; }
        public Collection<SPWebApplication> DeployedWebApplications { get; private set; }
        public bool JobExists { get { return false; } }
        public SPRunningJobStatus JobStatus { get; private set; }
        public SPSolutionOperationResult LastOperationResult { get; private set; }
        public string LastOperationDetails { get; private set; }
        internal System.Collections.Generic.List<SPFeatureDefinition> Features { get; } = new System.Collections.Generic.List<SPFeatureDefinition>();

        public void Deploy(DateTime jobTime, bool globalInstallWPPackDlls, Collection<SPWebApplication> webApplications, bool force)
        {
            if (!ContainsWebApplicationResource) throw new InvalidOperationException(Name + " holds no web application resource.");
            foreach (SPWebApplication webApplication in webApplications)
                if (!DeployedWebApplications.Contains(webApplication)) DeployedWebApplications.Add(webApplication);
            Finish(true, SPSolutionOperationResult.DeploymentSucceeded, "deployed to " + DeployedWebApplications.Count + " web application(s)");
        }

        public void Deploy(DateTime jobTime, bool globalInstallWPPackDlls, bool force)
        {
            if (ContainsWebApplicationResource) throw new InvalidOperationException(Name + " must be deployed to web applications.");
            Finish(true, SPSolutionOperationResult.DeploymentSucceeded, "deployed globally");
        }

        public void Retract(DateTime jobTime, Collection<SPWebApplication> webApplications)
        {
            foreach (SPWebApplication webApplication in new System.Collections.Generic.List<SPWebApplication>(webApplications))
                DeployedWebApplications.Remove(webApplication);
            Finish(DeployedWebApplications.Count > 0, SPSolutionOperationResult.RetractionSucceeded, "retracted");
        }

        public void Retract(DateTime jobTime)
        {
            DeployedWebApplications.Clear();
            Finish(false, SPSolutionOperationResult.RetractionSucceeded, "retracted");
        }

        /// <summary>Removes the solution from the farm's store; a deployed one cannot be removed.</summary>
        public void Delete()
        {
            if (Deployed) throw new InvalidOperationException(Name + " is deployed.");
            m_solutions.Remove(this);
        }

        private void Finish(bool deployed, SPSolutionOperationResult result, string details)
        {
            Deployed = deployed;
            foreach (SPFeatureDefinition feature in Features)
                if (deployed) m_solutions.Farm.FeatureDefinitions.Add(feature);
                else m_solutions.Farm.FeatureDefinitions.Remove(feature.Id);
            JobStatus = SPRunningJobStatus.Succeeded;
            LastOperationResult = result;
            LastOperationDetails = Name + ": " + details;
        }
    }

    public enum SPRunningJobStatus
    {
        Initialized = 0, Failed = 1, Succeeded = 2, Aborted = 3
    }

    public enum SPSolutionOperationResult
    {
        NoOperationPerformed = 0, DeploymentSucceeded = 1, DeploymentFailed = 2, RetractionSucceeded = 3, RetractionFailed = 4
    }
}

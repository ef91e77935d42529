// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// The farm's solution store. Here a solution file is read as its manifest, a plain XML file whose root
    /// element carries SolutionId (and an Assemblies/Assembly DeploymentTarget="WebApplication" for a solution
    /// with web application resources, and its features as Feature elements, see SPFeatureDefinition); a real .wsp is a
    /// cabinet holding that manifest.
    /// </summary>
    public class SPSolutionCollection : IEnumerable<SPSolution>
    {
        private readonly List<SPSolution> m_solutions = new List<SPSolution>();

        internal SPSolutionCollection(SPFarm farm) { Farm = farm; }

        internal SPFarm Farm { get; private set; }

        /// <summary>The solution with this id, or null.</summary>
        public SPSolution this[Guid id]
        {
            get { lock (m_solutions) return m_solutions.FirstOrDefault(s => s.Id == id); }
        }

        public SPSolution Add(string filename)
        {
            XElement manifest = XDocument.Load(filename).Root;
            var id = new Guid((string)manifest.Attribute("SolutionId"));
            bool webApplicationResource = manifest.Descendants().Any(e => (string)e.Attribute("DeploymentTarget") == "WebApplication");
            var solution = new SPSolution(this, id, Path.GetFileName(filename).ToLowerInvariant(), webApplicationResource);
            foreach (XElement feature in manifest.Descendants("Feature"))
                solution.Features.Add(new SPFeatureDefinition
                {
                    Id = new Guid((string)feature.Attribute("Id")), Name = (string)feature.Attribute("Title"), Elements = feature,
                    ReceiverAssembly = (string)feature.Attribute("ReceiverAssembly"), ReceiverClass = (string)feature.Attribute("ReceiverClass"),
                });
            lock (m_solutions)
            {
                if (this[id] != null) throw new InvalidOperationException("A solution with id " + id + " has already been added.");
                m_solutions.Add(solution);
            }
            return solution;
        }

        internal void Remove(SPSolution solution)
        {
            lock (m_solutions) m_solutions.Remove(solution);
        }

        public IEnumerator<SPSolution> GetEnumerator()
        {
            lock (m_solutions) return m_solutions.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

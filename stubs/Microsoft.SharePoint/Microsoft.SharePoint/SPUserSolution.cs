// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>A sandboxed solution activated from the site's solution gallery.</summary>
    public class SPUserSolution : IDisposable
    {
        internal SPUserSolution(string name, Guid solutionId) { Name = name; SolutionId = solutionId; }
        public string Name { get; private set; }
        public Guid SolutionId { get; private set; }
        public void Dispose() { }
    }

    /// <summary>The solutions activated in one site collection.</summary>
    public class SPUserSolutionCollection : IEnumerable<SPUserSolution>
    {
        private readonly SPSite m_site;
        private readonly List<SPUserSolution> m_solutions = new List<SPUserSolution>();

        internal SPUserSolutionCollection(SPSite site) { m_site = site; }

        public int Count { get { lock (m_solutions) return m_solutions.Count; } }

        /// <summary>Activates the solution stored as this item of the solution gallery (its SolutionId field names it).</summary>
        /// <exception cref="ArgumentException">The gallery has no item with the ID.</exception>
        public SPUserSolution Add(int solutionGalleryItemId)
        {
            SPListItem item = m_site.GetCatalog(SPListTemplateType.SolutionCatalog).Items.Find(i => i.ID == solutionGalleryItemId);
            if (item == null) throw new ArgumentException("The solution gallery has no item " + solutionGalleryItemId + ".");
            Guid solutionId;
            Guid.TryParse(Convert.ToString(item["SolutionId"]), out solutionId);
            var solution = new SPUserSolution(item.Name, solutionId);
            lock (m_solutions)
            {
                if (m_solutions.Exists(s => s.Name == solution.Name)) throw new SPException("The solution " + solution.Name + " is already activated.");
                m_solutions.Add(solution);
            }
            return solution;
        }

        public IEnumerator<SPUserSolution> GetEnumerator() { lock (m_solutions) return new List<SPUserSolution>(m_solutions).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

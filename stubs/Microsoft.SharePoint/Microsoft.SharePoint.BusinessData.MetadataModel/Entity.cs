// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint.BusinessData.Runtime;

namespace Microsoft.SharePoint.BusinessData.MetadataModel
{
    /// <summary>An external content type whose items are the rows of <see cref="Items"/>; the identifier
    /// columns make each item's identity.</summary>
    public class Entity : IEntity
    {
        private readonly LobSystem m_lobSystem;
        private readonly List<MethodInstance> m_methods = new List<MethodInstance>();

        public Entity(string entityNamespace, string name, LobSystem lobSystem, params string[] identifierColumns)
        {
            Namespace = entityNamespace;
            Name = name;
            m_lobSystem = lobSystem;
            IdentifierColumns = identifierColumns;
            Items = new DataTable(name);
        }

        public string Namespace { get; private set; }
        public string Name { get; private set; }
        public string[] IdentifierColumns { get; private set; }
        public DataTable Items { get; private set; }

        public void AddMethodInstance(MethodInstance methodInstance) { m_methods.Add(methodInstance); }

        public ILobSystem GetLobSystem() { return m_lobSystem; }

        public INamedMethodInstanceDictionary GetMethodInstances(MethodInstanceType methodInstanceType)
        {
            var result = new NamedMethodInstanceDictionary();
            foreach (var method in m_methods.Where(m => m.MethodInstanceType == methodInstanceType)) result.Add(method.Name, method);
            return result;
        }

        /// <summary>Runs the named Finder: comparison filters select items, a limit filter caps their number.</summary>
        public IEntityInstanceEnumerator FindFiltered(IFilterCollection filterList, string finderName, ILobSystemInstance lobSystemInstance)
        {
            if (!m_methods.Any(m => m.Name == finderName && m.MethodInstanceType == MethodInstanceType.Finder))
            {
                throw new ArgumentException(string.Format("Entity {0} has no Finder named {1}.", Name, finderName));
            }
            IEnumerable<DataRow> rows = Items.Rows.Cast<DataRow>();
            foreach (var filter in filterList.OfType<ComparisonFilter>())
            {
                var comparison = filter;
                rows = rows.Where(r => comparison.Matches(r[comparison.FieldName]));
            }
            foreach (var limit in filterList.OfType<LimitFilter>())
            {
                rows = rows.Take((int)Math.Min(limit.Value, int.MaxValue));
            }
            return new EntityInstanceEnumerator(rows.Select(r => (IEntityInstance)new EntityInstance(this, r)).ToList());
        }

        /// <summary>The item with this identity, or null.</summary>
        public IEntityInstance FindSpecific(Identity id, ILobSystemInstance lobSystemInstance)
        {
            var values = id.GetIdentifierValues();
            var row = Items.Rows.Cast<DataRow>().FirstOrDefault(r => IdentifierColumns.Select(c => r[c]).SequenceEqual(values));
            return row == null ? null : new EntityInstance(this, row);
        }
    }
}

using System;
using Brabefen.Metabase.Data;

namespace Brabefen.UI.Metabase.Widgets
{
    /// <summary>
    /// Data Container object for defining a node type filter.
    /// </summary>
    public class NodeTypeFilterSettings
    {
        private Type m_filteredType = null;
        private TypeFilterOperand m_operand;

        /// <summary>
        /// Construct a new instance of a NodeTypeFilterSettings object with the given operand and filtered type.
        /// </summary>
        /// <param name="operand">The "equals" or "not equals" operand to use in the filter.</param>
        /// <param name="filteredType">The type to filter nodes results on.</param>
        public NodeTypeFilterSettings(TypeFilterOperand operand, Type filteredType)
        {
            m_filteredType = filteredType;

            m_operand = operand;
        }

        /// <summary>
        /// Gets or sets the selected type to filter on.
        /// </summary>
        public Type FilteredType
        {
            get { return m_filteredType; }
            set { m_filteredType = value; }
        }

        /// <summary>
        /// Gets or sets the selected filter operand.
        /// </summary>
        public TypeFilterOperand Operand
        {
            get { return m_operand; }
            set { m_operand = value; }
        }
    }
}

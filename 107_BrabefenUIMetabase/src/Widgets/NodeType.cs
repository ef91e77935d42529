using System;

namespace Brabefen.UI.Metabase.Widgets
{
    /// <summary>
    /// Simple data container object for defining a type identifier for a given loaded assembly.
    /// </summary>
    public class NodeType
    {
        /// <summary>
        /// Variable to hold the assembly type which this class represents
        /// </summary>
        private Type m_type;

        /// <summary>
        /// Variable to hold the formatted string which displays this type in the winform controls
        /// </summary>
        private string m_displayName;

        /// <summary>
        /// Construct a new instance of NodeType with a given type and display name.
        /// </summary>
        /// <param name="type">The assembly type of this instance.</param>
        /// <param name="displayName">The display name to be shown in the winforms controls.</param>
        public NodeType(Type type, string displayName)
        {
            m_type = type;

            m_displayName = displayName;
        }

        /// <summary>
        /// Gets or sets this objects type.
        /// </summary>
        public Type Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        /// <summary>
        /// Gets or sets the name to be displayed in the winforms controls.
        /// </summary>
        public string DisplayName
        {
            get { return m_displayName; }
            set { m_displayName = value; }
        }

        /// <summary>
        /// Override of the ToString() method.  Display name defaults to this objects type name
        /// if one was not provided.
        /// </summary>
        /// <returns>This objects display name as it should be shown in the winforms controls.</returns>
        public override string ToString()
        {
            return string.IsNullOrEmpty(DisplayName) ? Type.ToString() : DisplayName;
        }

        /// <summary>
        /// Override of the Equals() method; two instances are equal when their types match.
        /// </summary>
        /// <param name="obj">The object to compare with for equality.</param>
        /// <returns>Boolean true if equal, false if not.</returns>
        public override bool Equals(object obj)
        {
        	// If parameter is null, return false.
        	if (obj == null)
        	{
                return false;
        	}

        	// If parameter is not of the same type, return false.
        	if (obj.GetType() != GetType())
        	{
                return false;
            }

            // Return true if it is the same instance:
            if (obj == this)
            {
                return true;
            }

            NodeType p = (NodeType) obj;
            return (p.Type == Type);
        }

        /// <summary>
        /// Override of the GetHashCode() method; consistent with Equals() by using this objects type.
        /// </summary>
        /// <returns>A hash code based on this objects type.</returns>
        public override int GetHashCode()
        {
            return Type == null ? 0 : Type.GetHashCode();
        }
    }
}

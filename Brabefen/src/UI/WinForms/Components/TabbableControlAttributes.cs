using System;

namespace Brabefen.UI.WinForms.Components
{
    /// <summary>Whether a tab's controls sit in a group box titled with its name.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class UsesGroupBoxAttribute : Attribute
    {
        public UsesGroupBoxAttribute(bool usesGroupBox)
        {
            UsesGroupBox = usesGroupBox;
        }

        public bool UsesGroupBox { get; private set; }
    }

    /// <summary>The name a tab shows in the tab list.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ControlNameAttribute : Attribute
    {
        public ControlNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>The manifest resource name of a tab's icon.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ControlImageAttribute : Attribute
    {
        public ControlImageAttribute(string imageName)
        {
            ImageName = imageName;
        }

        public string ImageName { get; private set; }
    }
}

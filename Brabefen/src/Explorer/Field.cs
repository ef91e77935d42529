using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Explorer
{
    /// <summary>A column of a list as an items view shows it.</summary>
    public class Field
    {
        public Field(string name, string displayName, Type type)
        {
            Name = name;
            DisplayName = displayName;
            Type = type;
        }

        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public Type Type { get; private set; }
    }

    public class FieldCollection : List<Field>
    {
        public Field GetFieldById(string name)
        {
            return this.FirstOrDefault(f => f.Name == name);
        }
    }
}

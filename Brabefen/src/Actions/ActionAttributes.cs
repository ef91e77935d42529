using System;

namespace Brabefen.Actions
{
    public enum Cardinality
    {
        Zero,
        One,
        ZeroOrOne,
        OneOrMore,
        ZeroOrMore
    }

    /// <summary>The display name of an action.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class NameAttribute : Attribute
    {
        public NameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>How many target nodes an action accepts.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class TargetCardinalityAttribute : Attribute
    {
        public TargetCardinalityAttribute(Cardinality cardinality)
        {
            Cardinality = cardinality;
        }

        public Cardinality Cardinality { get; private set; }
    }

    /// <summary>The node type an action applies to.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public class TargetTypeAttribute : Attribute
    {
        public TargetTypeAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }
}

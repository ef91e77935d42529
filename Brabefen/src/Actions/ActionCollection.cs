using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Actions
{
    /// <summary>Actions a program offers; GetApplicableActions keeps those whose target type and cardinality fit a selection
    /// and whose own AppliesTo agrees.</summary>
    public class ActionCollection : List<Action>
    {
        public ActionCollection()
        {
        }

        public ActionCollection(IEnumerable<Action> actions) : base(actions)
        {
        }

        public ActionCollection GetApplicableActions(IXMLAbleList source, IXMLAbleList target)
        {
            return new ActionCollection(this.Where(a => AppliesTo(a.GetType(), target) && a.AppliesTo(source, target)));
        }

        public static bool AppliesTo(Type actionType, IXMLAbleList target)
        {
            int count = target == null ? 0 : target.Count;
            TargetCardinalityAttribute cardinality = (TargetCardinalityAttribute)Attribute.GetCustomAttribute(actionType, typeof(TargetCardinalityAttribute));
            if (cardinality != null)
            {
                switch (cardinality.Cardinality)
                {
                    case Cardinality.Zero: if (count != 0) return false; break;
                    case Cardinality.One: if (count != 1) return false; break;
                    case Cardinality.ZeroOrOne: if (count > 1) return false; break;
                    case Cardinality.OneOrMore: if (count < 1) return false; break;
                }
            }
            TargetTypeAttribute[] types = (TargetTypeAttribute[])Attribute.GetCustomAttributes(actionType, typeof(TargetTypeAttribute));
            for (int i = 0; i < count && types.Length > 0; i++)
                if (!types.Any(t => t.Type.IsInstanceOfType(target[i])))
                    return false;
            return true;
        }
    }
}

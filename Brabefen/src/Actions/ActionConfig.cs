using System;
using System.Collections.Generic;

namespace Brabefen.Actions
{
    public enum ConfigurationResult
    {
        OK,
        Cancel,
        Abort
    }

    /// <summary>Asks the user for an action's options before it runs; found through ActionConfigAttribute.</summary>
    public interface IActionConfig
    {
        ConfigurationResult Configure(ActionConfigContext context);
    }

    /// <summary>Names the action a class implementing IActionConfig configures.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ActionConfigAttribute : Attribute
    {
        public ActionConfigAttribute(Type actionType)
        {
            ActionType = actionType;
        }

        public Type ActionType { get; private set; }

        /// <summary>The configuration class for an action type among the loaded assemblies, or null.</summary>
        public static IActionConfig CreateConfig(Type actionType)
        {
            foreach (Type type in Utilities.LoadedTypes.All())
                foreach (ActionConfigAttribute attribute in type.GetCustomAttributes(typeof(ActionConfigAttribute), false))
                    if (attribute.ActionType == actionType && typeof(IActionConfig).IsAssignableFrom(type))
                        return (IActionConfig)Activator.CreateInstance(type);
            return null;
        }
    }

    /// <summary>The action being configured and the selections it will run on.</summary>
    public class ActionConfigContext
    {
        public ActionConfigContext(Action action, ActionContext actionContext)
        {
            Action = action;
            ActionContext = actionContext;
        }

        public Action Action { get; private set; }

        public ActionContext ActionContext { get; private set; }

        public ActionOptions ActionOptions
        {
            get { return Action.Options; }
            set { Action.Options = value; }
        }

        public T GetActionOptions<T>() where T : ActionOptions
        {
            if (!(Action.Options is T))
                Action.Options = Activator.CreateInstance<T>();
            return (T)Action.Options;
        }
    }

    /// <summary>A plain selection of objects for an action.</summary>
    public class XMLAbleList : List<object>, IXMLAbleList
    {
    }
}

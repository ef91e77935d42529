// Stands in for WebActivatorEx: the assembly attributes naming a web application's start and shutdown methods, and the
// manager a host calls to run them (WebActivatorEx runs them from ASP.NET's pre-start and shutdown hooks).
using System;
using System.Linq;
using System.Reflection;

namespace WebActivatorEx
{
    public abstract class BaseActivationMethodAttribute : Attribute
    {
        protected BaseActivationMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; }

        public string MethodName { get; }

        public int Order { get; set; }

        public void InvokeMethod() => Type.GetMethod(MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PreApplicationStartMethodAttribute : BaseActivationMethodAttribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName) : base(type, methodName) { }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ApplicationShutdownMethodAttribute : BaseActivationMethodAttribute
    {
        public ApplicationShutdownMethodAttribute(Type type, string methodName) : base(type, methodName) { }
    }

    public static class ActivationManager
    {
        public static void RunPreStartMethods(Assembly assembly) => Run<PreApplicationStartMethodAttribute>(assembly);

        public static void RunShutdownMethods(Assembly assembly) => Run<ApplicationShutdownMethodAttribute>(assembly);

        private static void Run<T>(Assembly assembly) where T : BaseActivationMethodAttribute
        {
            foreach (var attribute in assembly.GetCustomAttributes<T>().OrderBy(a => a.Order))
                attribute.InvokeMethod();
        }
    }
}

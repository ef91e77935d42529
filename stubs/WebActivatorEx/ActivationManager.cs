// Stands in for WebActivatorEx: the assembly attributes naming a web application's start and shutdown methods, and the
// manager that runs them: under ASP.NET its Run is the pre-start hook (as WebActivatorEx's), which runs the start methods of
// the application's assemblies and their shutdown methods when the host stops the application; other hosts call it themselves.
using System;
using System.Linq;
using System.Reflection;
using System.Web.Compilation;
using System.Web.Hosting;

[assembly: System.Web.PreApplicationStartMethod(typeof(WebActivatorEx.ActivationManager), nameof(WebActivatorEx.ActivationManager.Run))]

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
        public static void Run()
        {
            var assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == typeof(ActivationManager).Assembly.GetName().Name)).ToList();
            assemblies.ForEach(RunPreStartMethods);
            HostingEnvironment.RegisterObject(new Shutdown(assemblies));
        }

        private sealed class Shutdown : IRegisteredObject
        {
            private readonly System.Collections.Generic.List<Assembly> _assemblies;

            public Shutdown(System.Collections.Generic.List<Assembly> assemblies) => _assemblies = assemblies;

            public void Stop(bool immediate)
            {
                _assemblies.ForEach(RunShutdownMethods);
                HostingEnvironment.UnregisterObject(this);
            }
        }

        public static void RunPreStartMethods(Assembly assembly) => Run<PreApplicationStartMethodAttribute>(assembly);

        public static void RunShutdownMethods(Assembly assembly) => Run<ApplicationShutdownMethodAttribute>(assembly);

        private static void Run<T>(Assembly assembly) where T : BaseActivationMethodAttribute
        {
            foreach (var attribute in assembly.GetCustomAttributes<T>().OrderBy(a => a.Order))
                attribute.InvokeMethod();
        }
    }
}

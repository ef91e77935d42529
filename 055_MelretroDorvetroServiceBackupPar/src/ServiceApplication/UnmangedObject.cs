/*
 * Base for wrappers that reach non-public members of SharePoint types through reflection. The
 * helpers look up a method, property or field by name, by default among non-public instance or
 * static members, and then invoke, read or write it. Instance lookups use the runtime type of the
 * object passed in. Subclasses expose the object they wrap through Instance.
 */
namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
  using System;
  using System.Reflection;
  using Melretro.Dorvetro.Shared;

  internal abstract class UnmangedObject
  {
    #region "Static Methods"

    protected static object CallMethod(string methodName, object instance, object[] paramList, BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance)
    {
      // If the name is not found, the lookup returns null and the Invoke call fails instead of
      // returning null.
      return instance.GetType().GetMethod(methodName, flags).Invoke(instance, paramList);
    }

    protected static object CallStaticMethod(Type type, string methodName, object[] paramList, BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static)
    {
      return type.GetMethod(methodName, flags).Invoke(null, paramList);
    }

    protected static object GetProperty(string name, object instance, BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance)
    {
      return instance.GetType().GetProperty(name, flags).GetValue(instance, null);
    }

    protected static object GetStaticProperty(Type type, string name, BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static)
    {
      // GetGetMethod(true) returns the getter even when it is non-public.
      return type.GetProperty(name, flags).GetGetMethod(true).Invoke(null, null);
    }

    protected static void SetProperty(string name, object instance, object value, BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance)
    {
      instance.GetType().GetProperty(name, flags).SetValue(instance, value, null);
    }

    /// <summary>
    /// Reflection does not return private fields declared on a base type, so when the runtime type
    /// has no such field the lookup is retried on its immediate base type only.
    /// </summary>
    protected static void SetField(string name, object instance, object value, BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance)
    {
      var info = instance.GetType().GetField(name, flags);
      if (info != null)
      {
        info.SetValue(instance, value);
      }
      else
      {
        info = instance.GetType().BaseType.GetField(name, flags);
        info.SetValue(instance, value);
      }
    }

    #endregion
    #region "Instance Members"

    internal abstract object Instance { get; }

    #endregion
  }
}

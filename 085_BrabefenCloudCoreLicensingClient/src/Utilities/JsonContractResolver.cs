using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Licensing.Licensing;
using Newtonsoft.Json.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Utilities
{
  /// <summary>
  /// Provides instances of objects by their json contract for deserialization
  /// </summary>
  public class JsonContractResolver :
    // ReSharper disable once ClassNeverInstantiated.Global
    DefaultContractResolver
  {

    // Map of licensing interfaces to their implementations, used to create objects during json serialization
    protected static Dictionary<Type, Type> _licenseInterfaceMap = new Dictionary<Type, Type>();

    /// <summary>
    /// Creates a new object for json serialization based off of the provided object type.
    /// Call to create a new a appropriate object by passing the objectType.
    /// </summary>
    /// <param name="objectType">The object type to create</param>
    /// <returns>The newly created object</returns>
    protected override JsonObjectContract CreateObjectContract(Type objectType)
    {
      var contract = base.CreateObjectContract(objectType);
      if (getLicenseInterfaceMap().ContainsKey(objectType))
        contract.DefaultCreator = () => Activator.CreateInstance(getLicenseInterfaceMap()[objectType]);
      return contract;
    }

    /// <summary>
    /// Returns a map used for creating new objects of type on the json-serializer's object factory. The method finds
    /// all non-abstract implementations of the licensing interface expected by this package and puts them into the
    /// object factory map so json-serializer will return a new instance of the intended type during serialization.
    /// </summary>
    protected Dictionary<Type, Type> getLicenseInterfaceMap()
    {
      lock (_licenseInterfaceMap)
      {
        if (_licenseInterfaceMap.Count == 0)
        {
          var newMap = new Dictionary<Type, Type>();
          // ReSharper disable once PossibleNullReferenceException
          foreach (var type in typeof(AppLicense).Assembly.GetTypes())
          {
            foreach (var interfaceType in type.GetInterfaces())
            {
              // filter out any other interfaces that don't have to do with licensing
              if (interfaceType.Namespace.StartsWith("Brabefen.Cloud.Core.Licensing"))
                newMap.Add(interfaceType, type);
            }
          }
          _licenseInterfaceMap = newMap;
        }
      }
      return _licenseInterfaceMap;
    }
  }
}

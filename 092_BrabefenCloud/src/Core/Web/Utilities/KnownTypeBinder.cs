using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brabefen.Cloud.Core.Web.Utilities
{
    /// <summary>
    /// Binds the type names that JSON written with TypeNameHandling carries to known types only: types of the given assembly
    /// or of a Brabefen assembly, System value types and strings (and object, where allowed), and arrays and generic
    /// collections of those. The base binder caches resolved types; the check still runs on each bind.
    /// </summary>
    public class KnownTypeBinder : DefaultSerializationBinder
    {
        private readonly Assembly _assembly;
        private readonly bool _allowObject;
        private readonly string _kind;

        /// <param name="assembly">The assembly whose types are bound besides the Brabefen ones.</param>
        /// <param name="allowObject">Whether a plain object may be named.</param>
        /// <param name="kind">Names the known types in the refusal, as in "Type X is not a {kind} type."</param>
        public KnownTypeBinder(Assembly assembly, bool allowObject, string kind)
        {
            _assembly = assembly;
            _allowObject = allowObject;
            _kind = kind;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = base.BindToType(assemblyName, typeName);
            if (!IsKnownType(type))
            {
                throw new JsonSerializationException(string.Format("Type {0} is not a {1} type.", type.FullName, _kind));
            }
            return type;
        }

        private bool IsKnownType(Type type)
        {
            if (type.IsArray)
            {
                return IsKnownType(type.GetElementType());
            }
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                var definition = type.GetGenericTypeDefinition();
                return (definition.Namespace == "System.Collections.Generic" || definition.Namespace == "System.Collections.ObjectModel"
                        || definition == typeof(Nullable<>) || IsKnownType(definition))
                    && type.GetGenericArguments().All(IsKnownType);
            }
            return type == typeof(string) || (_allowObject && type == typeof(object))
                || (type.IsValueType && type.Namespace == "System")
                || type.Assembly == _assembly
                || type.Assembly.GetName().Name.StartsWith("Brabefen", StringComparison.OrdinalIgnoreCase);
        }
    }
}

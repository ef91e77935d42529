// Marks a WCF operation whose messages carry .NET types (NetDataContractSerializer instead of the
// DataContractSerializer).
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace Melretro.Dorvetro.Shared.Service
{
    [AttributeUsage(AttributeTargets.Method)]
    public class NetDataContractFormatAttribute : Attribute, IOperationBehavior
    {
        public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters) { }

        public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy) { Replace(description); }

        public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch) { Replace(description); }

        public void Validate(OperationDescription description) { }

        static void Replace(OperationDescription description)
        {
            var behavior = description.Behaviors.Find<DataContractSerializerOperationBehavior>();
            if (behavior == null)
                return;
            int index = description.Behaviors.IndexOf(behavior);
            description.Behaviors.Remove(behavior);
            description.Behaviors.Insert(index, new NetDataContractBehavior(description));
        }

        class NetDataContractBehavior : DataContractSerializerOperationBehavior
        {
            public NetDataContractBehavior(OperationDescription description) : base(description) { }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return new NetDataContractSerializer(name, ns) { Binder = ContractTypeBinder.Instance };
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return new NetDataContractSerializer(name, ns) { Binder = ContractTypeBinder.Instance };
            }
        }

        /// <summary>
        /// Binds the .NET types that a message names to the types these operations exchange: types of this assembly
        /// and types derived from them, System value types, strings and versions, and arrays and generic collections
        /// of those.
        /// </summary>
        class ContractTypeBinder : SerializationBinder
        {
            internal static readonly ContractTypeBinder Instance = new ContractTypeBinder();

            public override Type BindToType(string assemblyName, string typeName)
            {
                // The serializer names mscorlib "0".
                var type = assemblyName == "0" ? typeof(object).Assembly.GetType(typeName) : Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsContractType(type))
                    throw new SerializationException(string.Format("Type {0}, {1} is not a message type of this service.", typeName, assemblyName));
                return type;
            }

            static bool IsContractType(Type type)
            {
                if (type.IsArray)
                    return IsContractType(type.GetElementType());
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                {
                    var definition = type.GetGenericTypeDefinition();
                    return (definition.Namespace == "System.Collections.Generic" || definition == typeof(Nullable<>) || IsContractType(definition))
                        && Array.TrueForAll(type.GetGenericArguments(), IsContractType);
                }
                if (type == typeof(string) || type == typeof(Version) || (type.IsValueType && type.Namespace == "System"))
                    return true;
                for (var baseType = type; baseType != null; baseType = baseType.BaseType)
                    if (baseType.Assembly == typeof(NetDataContractFormatAttribute).Assembly)
                        return true;
                return false;
            }
        }
    }
}

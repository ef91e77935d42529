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
                return new NetDataContractSerializer(name, ns);
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return new NetDataContractSerializer(name, ns);
            }
        }
    }
}

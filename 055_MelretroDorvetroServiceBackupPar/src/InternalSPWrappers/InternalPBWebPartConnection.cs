using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// A connection between two web parts of a page, with the transformer that sits between them, if any.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBWebPartConnection
    {
        internal string Id { get; private set; }
        internal string ProviderId { get; private set; }
        internal string ProviderConnectionPointId { get; private set; }
        internal string ConsumerId { get; private set; }
        internal string ConsumerConnectionPointId { get; private set; }
        internal InternalPBWebPartTransformer Transformer { get; private set; }

        internal InternalPBWebPartConnection(string id, string providerId, string providerConnectionPointId, string consumerId,
            string consumerConnectionPointId, InternalPBWebPartTransformer transformer)
        {
            Id = id;
            ProviderId = providerId;
            ProviderConnectionPointId = providerConnectionPointId;
            ConsumerId = consumerId;
            ConsumerConnectionPointId = consumerConnectionPointId;
            Transformer = transformer;
        }
    }

    /// <summary>
    /// The transformer of a web part connection: its type and the configuration state it saved.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBWebPartTransformer
    {
        internal string AssemblyQualifiedTypeName { get; private set; }
        internal object ConfigurationState { get; private set; }

        internal InternalPBWebPartTransformer(string assemblyQualifiedTypeName, object configurationState)
        {
            AssemblyQualifiedTypeName = assemblyQualifiedTypeName;
            ConfigurationState = configurationState;
        }
    }
}

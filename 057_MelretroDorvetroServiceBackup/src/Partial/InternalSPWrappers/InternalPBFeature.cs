using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	[Serializable]
	internal sealed class InternalPBFeature : InternalPBSerializedObject
	{
		/// <summary>The sandboxed solution that brought the feature (Guid.Empty for farm features).</summary>
		internal Guid SolutionId { get; private set; }

		/// <summary>The features that must be active before this one.</summary>
		internal List<Guid> ActivationDependencies { get; private set; }

		internal SPFeatureDefinitionScope FeatureDefinitionScope { get; private set; }

		public InternalPBFeature(Guid definitionId, string name)
			: base(definitionId, name)
		{
			ActivationDependencies = new List<Guid>();
			FeatureDefinitionScope = SPFeatureDefinitionScope.Farm;
		}

		internal InternalPBFeature(SPFeature feature)
			: this(feature.DefinitionId, feature.Definition != null ? feature.Definition.Name : null)
		{
			// Some Visio Services features return Definition == null, we have to work with them...
			FeatureDefinitionScope = feature.FeatureDefinitionScope;
			if (feature.Definition != null)
			{
				SolutionId = feature.Definition.SolutionId;
				foreach (SPFeatureDependency dependency in feature.Definition.ActivationDependencies)
					ActivationDependencies.Add(dependency.FeatureId);
			}
		}
	}
}

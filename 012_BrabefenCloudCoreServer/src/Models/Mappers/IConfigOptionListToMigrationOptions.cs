/*
 * Rebuilds a MigrationOptions object from a list of name/value configuration options, the reverse
 * of MigrationOptionsToIConfigOptionList. An option whose name exactly matches a MigrationOptions
 * property name, compared case-sensitively, sets that property after its text is parsed. Unknown
 * names are ignored, and properties with no option keep the defaults from new MigrationOptions().
 * When a name appears more than once, the last occurrence wins.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class IConfigOptionListToMigrationOptions 
        : MapperBase<IList<IConfigOption>, MigrationOptions>
    {
        public IConfigOptionListToMigrationOptions(Interfaces.ICoreServiceFactory factory)
            : base(factory)
        { }

        public override MigrationOptions MapFrom(IList<IConfigOption> input, Func<MigrationOptions> creator)
        {
            MigrationOptions returnVal = new MigrationOptions();

            // A null input list throws NullReferenceException at the foreach.
            foreach (IConfigOption configOption in input)
            {
                switch (configOption.Name)
                {
                    case nameof(MigrationOptions.MigrateVersions):
                        // bool.Parse accepts True or False in any case, matching the bool.ToString
                        // output of the reverse mapper; any other text throws FormatException.
                        returnVal.MigrateVersions = bool.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.IncludeAllVersions):
                        returnVal.IncludeAllVersions = bool.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.IncludeXMostRecentVersions):
                        // int.Parse throws on empty or non-numeric text; "5" gives 5.
                        returnVal.IncludeXMostRecentVersions = int.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.IncludeComments):
                        returnVal.IncludeComments = bool.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.RemapSharedFiles):
                        returnVal.RemapSharedFiles = bool.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.OverwriteDocuments):
                        returnVal.OverwriteDocuments = bool.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.StructureOnly):
                        returnVal.StructureOnly = bool.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.MigratePermissions):
                        returnVal.MigratePermissions = bool.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.BackupLocationId):
                        // An empty value means no Guid, matching the empty string a null Guid?
                        // produces when written out. Any other text must be a valid Guid, or
                        // Guid.Parse throws.
                        returnVal.BackupLocationId = string.IsNullOrEmpty(configOption.Value) ? (Guid?)null : Guid.Parse(configOption.Value);
                        break;

                    case nameof(MigrationOptions.UserMapId):
                        returnVal.UserMapId = string.IsNullOrEmpty(configOption.Value) ? (Guid?)null : Guid.Parse(configOption.Value);
                        break;
                }
            }

            return returnVal;
        }
    }
}

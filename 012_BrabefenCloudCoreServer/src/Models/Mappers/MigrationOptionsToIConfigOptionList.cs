/*
 * Flattens MigrationOptions into ten name/value configuration options, one per property. Names
 * come from nameof, so they match exactly what IConfigOptionListToMigrationOptions switches on
 * when reading the list back. Every value is stored as the text its ToString produces.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class MigrationOptionsToIConfigOptionList
        : MapperBase<MigrationOptions, List<IConfigOption>>
    {
        public MigrationOptionsToIConfigOptionList(Interfaces.ICoreServiceFactory factory)
            : base(factory)
        { }

        public override List<IConfigOption> MapFrom(MigrationOptions input, Func<List<IConfigOption>> creator)
        {
            // Booleans become True or False and the int becomes its decimal text. A null
            // BackupLocationId or UserMapId becomes an empty string, which the reverse mapper
            // reads back as null, so the round trip keeps the missing value.
            return new List<IConfigOption>
            {
                new ConfigOption { Name = nameof(MigrationOptions.MigrateVersions), Value = input.MigrateVersions.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.IncludeAllVersions), Value = input.IncludeAllVersions.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.IncludeXMostRecentVersions), Value = input.IncludeXMostRecentVersions.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.IncludeComments), Value = input.IncludeComments.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.RemapSharedFiles), Value = input.RemapSharedFiles.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.OverwriteDocuments), Value = input.OverwriteDocuments.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.StructureOnly), Value = input.StructureOnly.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.MigratePermissions), Value = input.MigratePermissions.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.BackupLocationId), Value = input.BackupLocationId.ToString() },
                new ConfigOption { Name = nameof(MigrationOptions.UserMapId), Value = input.UserMapId.ToString() }
            };
        }
    }
}

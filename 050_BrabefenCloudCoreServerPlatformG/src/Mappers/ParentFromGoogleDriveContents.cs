/*
 * Maps one entry of a Drive parent list into a folder model that holds only the id. The model is
 * tagged as a parent resource so callers can tell it apart from a full folder. A null input yields
 * an empty folder.
 */
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class ParentFromGoogleDriveContents : MapperBase<Dictionary<string, object>, CloudFolder>
    {
        public ParentFromGoogleDriveContents(ICoreServiceFactory factory) : base(factory) { }

        public override CloudFolder MapFrom(Dictionary<string, object> input)
        {
            CloudFolder model = null;

            if (input == null)
            {
                model = new CloudFolder();
            }
            else
            {
                // Only "id" is read. It must be present, or the indexer throws
                // KeyNotFoundException.
                model = new CloudFolder
                {
                    Id = input["id"].ToString(),
                    ResourceType = PlatformResourceType.Parent
                };
            }

            return model;
        }
    }
}

/*
 * Conflict that records the existing item that blocked an operation, by LocationId and resource
 * type. It is marked obsolete in favour of AlreadyExistsConflictException.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    [ObsoleteAttribute("The class has spelling error in name. Please use AlreadyExistsConflictException instead")]
    public class AlreadyExistsConfict : CloudConfictException
    {
        public string ExistingLocationId { get; set; }
        public PlatformResourceType ExistingResourceType { get; set; }
    }
}

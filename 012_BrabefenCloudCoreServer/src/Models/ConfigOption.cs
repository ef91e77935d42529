/*
 * Plain settable name, value and priority for IConfigOption, with no behavior.
 */
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class ConfigOption : IConfigOption
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int Priority { get; set; }
    }
}

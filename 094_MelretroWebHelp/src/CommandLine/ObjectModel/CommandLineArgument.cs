using System.Collections.Generic;

namespace Melretro.WebHelp.CommandLine.ObjectModel {

    /// <summary>
    /// One parsed argument: its name ("*" for a positional value) and its values.
    /// </summary>
    internal sealed class CommandLineArgument {

        public CommandLineArgument(string name, params string[] values) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            this.Name = name;
            this.Values = new List<string>(values);
        }

        public string Name { get; private set; }

        public List<string> Values { get; private set; }

        /// <summary>The first value; null when there is none.</summary>
        public string Value {
            get { return this.Values.Count > 0 ? this.Values[0] : null; }
        }
    }

}

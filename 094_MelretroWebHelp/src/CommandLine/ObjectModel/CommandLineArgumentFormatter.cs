using System.Collections.Generic;

namespace Melretro.WebHelp.CommandLine.ObjectModel {

    /// <summary>Turns an argument's name and values back into command-line text.</summary>
    internal delegate string CommandLineArgumentFormatter(string name, IEnumerable<string> values);

}

using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// Reads "-name value..." options from command-line arguments. Each option read is taken out of the
    /// list, with its values, so the arguments left over are the ones no caller asked for.
    /// </summary>
    internal static class ArgumentHelper
    {
        /// <summary>
        /// The values that follow the option, up to the next argument starting with '-'; empty when the
        /// option is absent. The option name matches case-insensitively.
        /// </summary>
        internal static List<string> ProcessMultipleArguments(List<string> args, string name)
        {
            var values = new List<string>();
            int index = args.FindIndex(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return values;
            int end = index + 1;
            while (end < args.Count && !args[end].StartsWith("-"))
                values.Add(args[end++]);
            args.RemoveRange(index, end - index);
            return values;
        }

        /// <summary>
        /// The single value that follows the option, or null when the option is absent or has no value.
        /// </summary>
        internal static string ProcessSingleArgument(List<string> args, string name)
        {
            List<string> values = ProcessMultipleArguments(args, name);
            return values.Count > 0 ? values[0] : null;
        }
    }
}

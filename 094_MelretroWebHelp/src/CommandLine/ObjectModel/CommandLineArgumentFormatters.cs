/*
 * Supplies the default way to turn one argument's name and values back into command-line text. The
 * name is written unless it is the positional marker "*". Each non-null value has its double
 * quotes backslash-escaped and is separated from what came before by a space. A value holding a
 * space or one of % ^ ( ) + - is wrapped in quotes.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace Melretro.WebHelp.CommandLine.ObjectModel {

    internal static class CommandLineArgumentFormatters {


        public static CommandLineArgumentFormatter Default = new CommandLineArgumentFormatter(
                delegate(string name, IEnumerable<string> values) {
                    StringBuilder builder = new StringBuilder();

                    if(name != "*") {
                        builder.AppendFormat("{0}", name);    
                    }

                    bool addedToLine = false;

                    foreach(string value in values) {
                        if(value != null) {
                            string argValue = value.Replace("\"", "\\\"");

                            if(name != "*" || addedToLine) {
                                builder.Append(" ");
                            }

                            // Example: name /out with the values my file.txt and a"b gives /out
                            // "my file.txt" a\"b.
                            if(argValue.IndexOfAny(new char[] { ' ', '%', '^', '(', ')', '+', '-' }) > -1) {
                                builder.AppendFormat("\"{0}\"", argValue);
                            } else {
                                builder.Append(argValue);
                            }

                            addedToLine = true;
                        }
                    }

                    return builder.ToString();
                }
            );

    }

}

/*
 * Collects an executable path and a list of arguments and turns them back into either a token
 * array or a single command string. A null executable becomes an empty string and a null formatter
 * becomes the default formatter, so ToString never has to check for either.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace Melretro.WebHelp.CommandLine.ObjectModel {

    internal sealed class CommandLineBuilder {

        private string executable;
        private readonly CommandLineArgumentCollection arguments;
        private CommandLineArgumentFormatter formatter;


        public CommandLineBuilder() : this(String.Empty) { }

        public CommandLineBuilder(string executable)
        {
            this.executable = executable ?? String.Empty;
            this.arguments = new CommandLineArgumentCollection();
            this.formatter = CommandLineArgumentFormatters.Default;
        }


        public CommandLineArgumentFormatter Formatter {
            get {
                return this.formatter;
            }
            set {
                this.formatter = value ?? CommandLineArgumentFormatters.Default;
            }
        }


        public string Executable {
            get {
                return this.executable;
            }
            set {
                this.executable = value ?? String.Empty;
            }
        }


        public CommandLineArgumentCollection Arguments {
            get {
                return this.arguments;
            }
        }



        /// <summary>
        /// Produces the raw tokens with no quoting: each argument's name, unless it is the
        /// positional "*", followed by its values. For example, /out with x y and * with z give
        /// [/out, x y, z].
        /// </summary>
        public string[] ToArray() {
            List<string> cmdTokens = new List<string>();

            foreach(CommandLineArgument argument in this.arguments) {
                if(argument.Name != "*") {
                    cmdTokens.Add(argument.Name);
                }

                foreach(string value in argument.Values) {
                    cmdTokens.Add(value);
                }
            }

            return cmdTokens.ToArray();
        }
        
        public override string ToString() {
            string arg;

            using(StringWriter writer = new StringWriter()) {
                if(!String.IsNullOrEmpty(this.executable)) {
                    writer.Write(this.executable);
                }
                
                // A space goes before every argument, including the first, so with an empty
                // executable the string starts with a space; help.exe plus /out with the value x y
                // gives help.exe /out "x y".
                foreach(CommandLineArgument argument in this.arguments) {
                    writer.Write(" ");
                    writer.Write(this.formatter(argument.Name, argument.Values));
                }

                arg = writer.ToString();            
            }

            return arg;
        }

    }

}

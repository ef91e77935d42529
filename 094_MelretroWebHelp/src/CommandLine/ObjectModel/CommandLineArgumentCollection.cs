/*
 * Holds parsed command-line arguments in the order they were added and finds them by name. Each
 * lookup family (GetAll, GetFirst, GetLast) and each Process family first turns a token into its
 * Name. It then hands off to one string overload, which compares names with String.Compare in the
 * current culture and ignores case unless told otherwise. The Process methods run a caller's
 * action on the matches and report whether anything matched. The parser builds one of these as its
 * output, its validator reads it back by name, and the builder keeps one to turn back into a
 * command string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace Melretro.WebHelp.CommandLine.ObjectModel {

    internal sealed class CommandLineArgumentCollection: Collection<CommandLineArgument> {

        public CommandLineArgumentCollection() {
        }
        
        /// <summary>
        /// Concatenates the given collections in the order they are passed; the argument objects
        /// are added by reference, so the same instances end up in this collection and in the
        /// sources.
        /// </summary>
        public CommandLineArgumentCollection(params CommandLineArgumentCollection[] collections) {
            foreach(CommandLineArgumentCollection arguments in collections) {
                this.AddRange(arguments);
            }
        }

        /// <summary>
        /// Creates an argument that carries the token's name and no values, then returns it so the
        /// caller can keep adding values after it is already in the collection.
        /// </summary>
        public CommandLineArgument Add(CommandLineArgumentToken token) {
            if(token == null)
                throw new ArgumentNullException("token");

            CommandLineArgument argument = new CommandLineArgument(token.Name);
            base.Add(argument);

            return argument;
        }

        /// <summary>
        /// Same as the overload above, but hands the values to the new argument's constructor; the
        /// argument keeps the token's name, so later lookups by that token find it.
        /// </summary>
        public CommandLineArgument Add(CommandLineArgumentToken token, params string[] values) {
            if(token == null)
                throw new ArgumentNullException("token");

            CommandLineArgument argument = new CommandLineArgument(token.Name, values);
            base.Add(argument);

            return argument;
        }

        /// <summary>
        /// Appends each argument in enumeration order; Collection&lt;T&gt; has no range add of its
        /// own, so this loops over base.Add.
        /// </summary>
        public void AddRange(IEnumerable<CommandLineArgument> range) {
            if(range == null)
                throw new ArgumentNullException("range");

            foreach(CommandLineArgument argument in range) {
                base.Add(argument);
            }
        }


        public CommandLineArgumentCollection GetAll(CommandLineArgumentToken token) {
            ArgumentHelper.AssertNotNull(token, "token");
            return this.GetAll(token.Name);
        }

        public CommandLineArgumentCollection GetAll(string name) {
            return this.GetAll(name, false);
        }

        public CommandLineArgumentCollection GetAll(CommandLineArgumentToken token, bool caseSensitive) {
            ArgumentHelper.AssertNotNull(token, "token");
            return this.GetAll(token.Name, caseSensitive);
        }

        /// <summary>
        /// All other GetAll overloads end here. It returns a new collection of the matches in their
        /// original order, or an empty one when nothing matches. The matches are the same objects
        /// as here, so changing one through the result changes it here too. With /a, /A and /b
        /// stored, GetAll("/a") returns /a and /A, while GetAll("/a", true) returns only /a.
        /// </summary>
        public CommandLineArgumentCollection GetAll(string name, bool caseSensitive) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            CommandLineArgumentCollection arguments = new CommandLineArgumentCollection();
            
            foreach(CommandLineArgument argument in this) {
                // The third argument of String.Compare is ignoreCase, hence the negation of
                // caseSensitive; a result of 0 means equal under the current culture.
                if(String.Compare(name, argument.Name, !caseSensitive) == 0) {
                    arguments.Add(argument);
                }
            }

            return arguments;
        }


        public CommandLineArgument GetFirst(CommandLineArgumentToken token) {
            return this.GetFirst(token, false);
        }

        public CommandLineArgument GetFirst(string name) {
            return this.GetFirst(name, false);
        }

        public CommandLineArgument GetFirst(CommandLineArgumentToken token, bool caseSensitive) {
            ArgumentHelper.AssertNotNull(token, "token");
            return this.GetFirst(token.Name, caseSensitive);
        }

        /// <summary>
        /// Returns the earliest match in insertion order, or null when none matches, so callers
        /// must test the result before using it.
        /// </summary>
        public CommandLineArgument GetFirst(string name, bool caseSensitive) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            foreach(CommandLineArgument argument in this) {
                if(String.Compare(name, argument.Name, !caseSensitive) == 0) {
                    return argument;
                }
            }

            return null;
        }


        public CommandLineArgument GetLast(CommandLineArgumentToken token) {
            return this.GetLast(token, false);
        }

        public CommandLineArgument GetLast(string name) {
            return this.GetLast(name, false);
        }

        public CommandLineArgument GetLast(CommandLineArgumentToken token, bool caseSensitive) {
            ArgumentHelper.AssertNotNull(token, "token");
            return this.GetLast(token.Name, caseSensitive);
        }

        public CommandLineArgument GetLast(string name, bool caseSensitive) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            // Walks backwards from the last index so the most recently added match wins; on an
            // empty collection Count - 1 is -1 and the body never runs.
            for(int index = this.Count - 1; index > -1; --index) {
                if(String.Compare(name, this[index].Name, !caseSensitive) == 0) {
                    return this[index];
                }
            }

            return null;
        }
        
        
        public bool ProcessAll(CommandLineArgumentToken token, Action<CommandLineArgument> action) {
            if(token == null)
                throw new ArgumentNullException("token");
            return this.ProcessAll(token.Name, false, action);
        }

        public bool ProcessAll(string name, Action<CommandLineArgument> action) {
            return this.ProcessAll(name, false, action);
        }

        public bool ProcessAll(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action) {
            if(token == null)
                throw new ArgumentNullException("token");
            return this.ProcessAll(token.Name, caseSensitive, action);
        }

        public bool ProcessAll(string name, bool caseSensitive, Action<CommandLineArgument> action) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            ArgumentHelper.AssertNotNull(action, "action");

            bool hasAnyMatches = false;

            // Iterates a snapshot taken by GetAll rather than this collection, so the action may
            // add or remove arguments here without breaking the loop; arguments it adds are not
            // visited.
            foreach(CommandLineArgument argument in this.GetAll(name, caseSensitive)) {
                hasAnyMatches = true;
                action(argument);
            }

            return hasAnyMatches;
        }


        public bool ProcessFirst(CommandLineArgumentToken token, Action<CommandLineArgument> action) {
            if(token == null)
                throw new ArgumentNullException("token");
            return this.ProcessFirst(token.Name, false, action);
        }

        public bool ProcessFirst(string name, Action<CommandLineArgument> action) {
            return this.ProcessFirst(name, false, action);
        }

        public bool ProcessFirst(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action) {
            ArgumentHelper.AssertNotNull(token, "token");
            return this.ProcessFirst(token.Name, caseSensitive, action);
        }

        public bool ProcessFirst(string name, bool caseSensitive, Action<CommandLineArgument> action) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            ArgumentHelper.AssertNotNull(action, "action");

            // Returns straight after the action, so only the first match is handled and the
            // enumeration never resumes once the action has run.
            foreach(CommandLineArgument argument in this) {
                if(String.Compare(name, argument.Name, !caseSensitive) == 0) {
                    action(argument);
                    return true;
                }
            }

            return false;
        }


        public bool ProcessLast(CommandLineArgumentToken token, Action<CommandLineArgument> action) {
            if(token == null)
                throw new ArgumentNullException("token");
            return this.ProcessLast(token.Name, false, action);
        }

        public bool ProcessLast(string name, Action<CommandLineArgument> action) {
            return this.ProcessLast(name, false, action);
        }

        public bool ProcessLast(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action) {
            if(token == null)
                throw new ArgumentNullException("token");
            return this.ProcessLast(token.Name, caseSensitive, action);
        }

        public bool ProcessLast(string name, bool caseSensitive, Action<CommandLineArgument> action) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            ArgumentHelper.AssertNotNull(action, "action");

            // Mirrors GetLast: only the last matching argument gets the action, and false is
            // returned without calling it when no name matches.
            for(int index = this.Count - 1; index > -1; --index) {
                if(String.Compare(name, this[index].Name, !caseSensitive) == 0) {
                    action(this[index]);
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Matches the token's name ignoring case, whatever case rule was used by the parser that
        /// filled the collection.
        /// </summary>
        public bool Contains(CommandLineArgumentToken token) {
            return this.GetFirst(token) != null;
        }

    }

}

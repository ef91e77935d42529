/*
 * Turns command-line words into a collection of named arguments and checks them against a set of
 * defined switch tokens. Definitions live in a keyed collection whose comparer follows the
 * parser's case rule, and redefining a name replaces the earlier token. Parse walks the words
 * once: each recognised switch opens an argument, which takes the words that follow until its
 * MaxSize is reached, and stray words are kept under the name "*". It then runs Validate, which
 * checks occurrence counts and missing values, and returns both sets of messages together. Split
 * can first break a single string into words using the usual Windows backslash-and-quote rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;


namespace Melretro.WebHelp.CommandLine.ObjectModel {

    internal sealed class CommandLineParser {

        private readonly char switchChar;
        private readonly bool caseSensitive;
        private readonly CommandLineArgumentTokenCollection argumentTokens;


        /// <summary>
        /// When true, unknown words that begin with the switch character are accepted as open-ended
        /// arguments instead of producing Invalid argument messages; see IsDefined.
        /// </summary>
        private bool ignoreInvalidArguments = false;



        public CommandLineParser(char switchChar, bool caseSensitive) {
            this.switchChar = switchChar;
            this.caseSensitive = caseSensitive;
            
            // The key comparer decides how names are matched when tokens are defined and looked
            // up, in line with the ignore-case flag that String.Compare gets elsewhere in this
            // class.
            this.argumentTokens = caseSensitive? new CommandLineArgumentTokenCollection(StringComparer.CurrentCulture) : new CommandLineArgumentTokenCollection(StringComparer.CurrentCultureIgnoreCase);
        }

        public CommandLineParser(char switchChar, bool caseSensitive, params CommandLineParser[] parsers) : this(switchChar, caseSensitive) {
            if(parsers != null) {
                foreach(CommandLineParser parser in parsers) {
                    this.Define(parser);
                }
            }
        }

        /// <summary>
        /// The cast selects the overload that takes tokens first and parsers second, so the
        /// explicit tokens are defined before the parsers' tokens, and a parser token with the same
        /// name replaces an explicit one.
        /// </summary>
        public CommandLineParser(char switchChar, bool caseSensitive, CommandLineParser[] parsers, CommandLineArgumentToken[] arguments) : this(switchChar, caseSensitive, arguments, (IEnumerable<CommandLineParser>)parsers) { }

        public CommandLineParser(char switchChar, bool caseSensitive, CommandLineArgumentToken[] arguments, IEnumerable<CommandLineParser> parsers) : this(switchChar, caseSensitive, arguments) {
            if(parsers != null) {
                foreach(CommandLineParser parser in parsers) {
                    this.Define(parser);
                }
            }
        }

        public CommandLineParser(char switchChar, bool caseSensitive, params CommandLineArgumentToken[] arguments) : this(switchChar, caseSensitive) {
            if(arguments != null) {
                foreach(CommandLineArgumentToken argument in arguments) {
                    this.Define(argument);
                }
            }
        }


        public char SwitchCharacter {
            get {
                return this.switchChar;
            }
        }

        public bool IsCaseSensitive {
            get {
                return this.caseSensitive;
            }
        }


        public bool IgnoreInvalidArguments {
            get {
                return this.ignoreInvalidArguments;
            }
            set {
                this.ignoreInvalidArguments = value;
            }
        }
        
        
        public void Define(string name, int minSize, int maxSize, int minOccurance, int maxOccurance) {
            // Removing first makes Define replace-or-add: KeyedCollection throws on a duplicate
            // key, and Remove just returns false when the name is absent. A replaced token moves
            // to the end, which changes the order of Validate's messages.
            this.argumentTokens.Remove(name);
            this.argumentTokens.Add(new CommandLineArgumentToken(name, minSize, maxSize, minOccurance, maxOccurance));
        }

        public void Define(string name, int size, int minOccurance, int maxOccurance) {
            this.argumentTokens.Remove(name);
            this.argumentTokens.Add(new CommandLineArgumentToken(name, size, minOccurance, maxOccurance));
        }

        public void Define(string name, int size) {
            this.argumentTokens.Remove(name);
            this.argumentTokens.Add(new CommandLineArgumentToken(name, size));
        }

        public void Define(string name) {
            this.argumentTokens.Remove(name);
            this.argumentTokens.Add(new CommandLineArgumentToken(name));
        }

        public void Define(CommandLineArgumentToken token) {
            ArgumentHelper.AssertNotNull(token, "token");
            this.argumentTokens.Remove(token.Name);
            this.argumentTokens.Add(token);
        }
        
        
        public void Define(CommandLineParser parser) {
            ArgumentHelper.AssertNotNull(parser, "parser");

            // Copies every definition of the other parser through Define, so same-named tokens
            // here are replaced. The token objects are shared, and since their fields are
            // readonly, neither parser can alter the other's definitions through them.
            foreach(CommandLineArgumentToken token in parser.argumentTokens) {
                this.Define(token);
            }
        }


        /// <summary>
        /// Returns -1 for an undefined name; defined tokens never hold a negative size or count, so
        /// -1 cannot be mistaken for a real limit. The same holds for the three getters below.
        /// </summary>
        public int GetMinSize(string name) {
            if(!this.argumentTokens.Contains(name)) {
                return -1;
            }

            return this.argumentTokens[name].MinSize;
        }
        
        public int GetMaxSize(string name) {
            if(!this.argumentTokens.Contains(name)) {
                return -1;
            }

            return this.argumentTokens[name].MaxSize;
        }
        
        
        public int GetMinOccurance(string name) {
            if(!this.argumentTokens.Contains(name)) {
                return -1;
            }

            return this.argumentTokens[name].MinOccurance;
        }

        public int GetMaxOccurance(string name) {
            if(!this.argumentTokens.Contains(name)) {
                return -1;
            }

            return this.argumentTokens[name].MaxOccurance;
        }
        
        
        public bool IsDefined(string name) {
            return this.argumentTokens.Contains(name);
        }

        /// <summary>
        /// Resolves a word to its token. A defined name returns the stored token. Otherwise, if
        /// IgnoreInvalidArguments is on and the word starts with the switch character, a throwaway
        /// token is made that allows any number of values and occurrences, so the word still opens
        /// an argument and takes the words after it. Anything else yields null and false.
        /// </summary>
        public bool IsDefined(string name, out CommandLineArgumentToken token) {
            if(name == null)
                throw new ArgumentNullException("name");

            if(this.argumentTokens.Contains(name)) {
                token = this.argumentTokens[name];
                return true;
            }

            //need to define arguments with minimum sizes so that we can exclude additional tokens that we don't know about
            if(name.Length > 0 && this.ignoreInvalidArguments && name[0] == this.switchChar) {
                token = new CommandLineArgumentToken(name, 0, int.MaxValue, 0, int.MaxValue);
                return true;
            }

            token = null;
            return false;
        }


        /// <summary>
        /// Checks a parsed collection in two passes and writes one message per problem, returning
        /// true only when there are none. The first pass counts how often each defined token
        /// occurs; the second checks each argument's value count and flags names that are neither
        /// defined nor "*".
        /// </summary>
        public bool Validate(CommandLineArgumentCollection arguments, out string[] messages) {
            ArgumentHelper.AssertNotNull(arguments, "arguments");

            List<string> msgList = new List<string>();

            CommandLineArgumentCollection argsFound;

            foreach(CommandLineArgumentToken token in this.argumentTokens) {
                argsFound = arguments.GetAll(token.Name, this.caseSensitive);

                // MaxOccurance is always at least 1, so the first test always holds. The excess
                // message names the last occurrence: three /v with a maximum of 1 reports "/v
                // occurs too many times (3).  Maximum allowed is 1."
                if(token.MaxOccurance > -1 && argsFound.Count > token.MaxOccurance) {
                    msgList.Add(String.Format("{0} occurs too many times ({1}).  Maximum allowed is {2}.", argsFound[argsFound.Count - 1].Name, argsFound.Count, token.MaxOccurance));
                } else if(argsFound.Count < token.MinOccurance) {
                    msgList.Add(String.Format("Missing required argument: {0}", token.Name));
                }
            }
            
            CommandLineArgumentToken argToken;
            int diff;

            foreach(CommandLineArgument argument in arguments) {
                if(this.IsDefined(argument.Name, out argToken)) {
                    // Only a shortfall against MinSize is reported. With MinSize 2 and one value,
                    // diff is 1 and the singular message is used; zero values give diff 2 and the
                    // plural; more values than MinSize give a negative diff and no message.
                    if(argToken.MinSize > -1 && argument.Values.Count != argToken.MinSize) {
                        diff = argToken.MinSize - argument.Values.Count;
                        if(diff == 1) {
                            msgList.Add(String.Format("{0} is missing {1} required value.", argument.Name, diff));
                        } else if(diff > 1) {
                            msgList.Add(String.Format("{0} is missing {1} required values.", argument.Name, diff));
                        }
                    }
                } else if(argument.Name != "*"){ 
                    msgList.Add(String.Format("Invalid argument: {0}", argument.Name));
                }
            }
            

            messages = msgList.ToArray();

            return msgList.Count == 0;
        }
        
        
        /// <summary>
        /// Splits words without consulting definitions. Every non-empty word starting with the
        /// switch character becomes a value-less argument, and every other non-empty word becomes
        /// its own "*" argument, so values are never attached to switches here. For example, /a x
        /// /b gives /a, * with x, and /b. Empty words are dropped.
        /// </summary>
        public CommandLineArgumentCollection ParseFree(string[] args) {
            ArgumentHelper.AssertNotNull(args, "args");

            CommandLineArgumentCollection arguments = new CommandLineArgumentCollection();
            CommandLineArgument argument = null;
            bool processed;


            foreach(string arg in args) {
                processed = false;

                if(arg.Length > 0 && arg[0] == this.switchChar) {
                    // The current argument always came from a switch word, so its first character
                    // is the switch character; this condition therefore holds for every switch
                    // word, and /a /a gives two arguments.
                    if(argument == null || string.Compare(argument.Name, arg, !this.caseSensitive) != 0 || argument.Name[0] == this.switchChar) {
                        argument = new CommandLineArgument(arg);
                        arguments.Add(argument);

                        processed = true;
                    }
                }
            
                if(!processed && argument != null) {
                    if(arg.Length > 0) {
                        argument = null;
                        arguments.Add(new CommandLineArgument("*", arg));
                    } else {
                        argument = null;
                    }
                } else if(!processed && arg.Length > 0) {
                    arguments.Add(new CommandLineArgument("*", arg));
                }
            }

            return arguments;
        }


        /// <summary>
        /// Runs the string through Split first, so quoted text with spaces reaches the array
        /// overload as one word.
        /// </summary>
        public bool Parse(string argString, out CommandLineArgumentCollection arguments, out string[] messages) {
            return this.Parse(Split(argString), out arguments, out messages);
        }

        /// <summary>
        /// Single pass over the words, with at most one argument open at a time. Words that do not
        /// start a new argument are added to it as values until it holds maxValues of them, and
        /// then the next word closes it. With /out defined with size 1, /out a.txt b gives /out
        /// with a.txt, followed by * with b.
        /// </summary>
        public bool Parse(string[] args, out CommandLineArgumentCollection arguments, out string[] messages) {
            ArgumentHelper.AssertNotNull(args, "args");

            CommandLineArgumentCollection parsedArgs = new CommandLineArgumentCollection();

            List<string> msgList = new List<string>();

            CommandLineArgument argument = null;

            int maxValues = -1;
            int position = 0;

            bool processed;

            CommandLineArgumentToken token;

            foreach(string arg in args) {
                processed = false;

                // A word is recognised only if it is a defined name or, with
                // IgnoreInvalidArguments on, any switch-led word. An undefined switch met while
                // the open argument is still short of values is therefore taken as one of its
                // values.
                if(this.IsDefined(arg, out token)) {


                    // A defined name repeated right after itself starts a new argument only if it
                    // begins with the switch character. So /v /v gives two /v arguments, while a
                    // repeated bare word such as name name has its second copy handled like any
                    // other following word.
                    if(argument == null || String.Compare(argument.Name, arg, !caseSensitive) != 0 || argument.Name[0] == this.switchChar) {

                        // A token with an OrdinalPosition is recognised only at that index of the
                        // word list, counting every word including empty ones; anywhere else the
                        // word falls through and is handled as unrecognised.
                        if(token.OrdinalPosition == -1 || (token.OrdinalPosition > -1 && token.OrdinalPosition == position)) {
                            argument = new CommandLineArgument(arg);
                            parsedArgs.Add(argument);

                            // The MaxSize of the token just opened limits how many following words
                            // it takes; with the default of 0, the very next unrecognised word
                            // closes it at once.
                            maxValues = token.MaxSize;
                            processed = true;
                        }
                    }
                }

                if(!processed && argument != null) {
                    if(argument.Values.Count == maxValues) {//we are done evaluating the current argument
                        argument = null;

                        // The closing word is not lost. A plain word becomes a "*" argument, a
                        // switch-led word is an error unless IgnoreInvalidArguments is on, and an
                        // empty word just closes the argument.
                        if(arg.Length > 0) {
                            if(arg[0] != this.switchChar) {
                                parsedArgs.Add(new CommandLineArgument("*", arg));
                            } else if(!this.ignoreInvalidArguments) {
                                msgList.Add(String.Format("Invalid argument: {0}", arg));
                            }
                        }
                    } else {
                        // Empty words count as values as well, so a quoted empty string after /out
                        // fills its slot.
                        argument.Values.Add(arg);
                    }
                } else if(!processed && arg.Length > 0) {
                    if(arg[0] != this.switchChar) {
                        parsedArgs.Add(new CommandLineArgument("*", arg));
                    } else if(!this.ignoreInvalidArguments) {
                        msgList.Add(String.Format("Invalid argument: {0}", arg));
                    }
                }

                // The position advances for every word, processed or not, so it is the plain array
                // index that OrdinalPosition is compared against.
                ++position;
            }
                
            arguments = parsedArgs;

            string[] valMessages;
            // Validate always runs, even when the parse already produced messages, so the caller
            // sees both kinds; the parse messages come first in the result.
            bool isValid = this.Validate(parsedArgs, out valMessages) && msgList.Count == 0;
            msgList.AddRange(valMessages);

            messages = msgList.ToArray();
            
            return isValid;
        }


        /// <summary>
        /// Breaks a command string into words. Leading whitespace of any kind is skipped, but after
        /// that only the space character separates words, so a tab stays inside its word. Quotes
        /// group text and are removed: copy "my file" x gives copy, my file and x. Two backslashes
        /// before a quote yield one backslash and toggle quoting, while \" yields a literal quote.
        /// Null or empty input gives an empty array.
        /// </summary>
        public static string[] Split(string commandString) {
            List<string> args = new List<string>();

            if(commandString != null && commandString.Length > 0) {
                int index = 0;
                //Find the start of the argument text in the command line arg
                for(; index < commandString.Length; index++) {
                    //Keep increasing the index until we hit a non-blank character
                    if(!Char.IsWhiteSpace(commandString[index])) {
                        break;
                    }
                }
                //Create the Argument Text StringBuilder
                StringBuilder argBuilder = new StringBuilder();
                //Flag if we are inside quotes
                bool insideQuotes = false;
                //Flag if the current argument contained quotes
                bool hadQuotes = false;
                //Track the number of existing backslashes
                int backslashcount = 0;
                //Iterate over the command line arg
                for(; index < commandString.Length; index++) {
                    //If the character is a quote -
                    //If we had any backslashes in a row, we need to reverse exactly half of them.
                    //If we have an even number, that just indicates how the quote is to
                    //signal the start/end of a set of quotes, so no need to insert a backslash.
                    //If we have an odd number, then the additional backslash means the double
                    //quote is to be taken literally, so the first backslash will basically
                    //"cancel itself out", and the last one will just escape the double quote, so we
                    //just insert a double quote. If we hit a quote, we always need to indicate
                    //the start or end of quoted text
                    if(commandString[index] == DOUBLE_QUOTE) {
                        //Even
                        if(backslashcount%2 == 0) {
                            argBuilder.Append(BACKSLASH, backslashcount/2);
                            insideQuotes = !insideQuotes;
                            hadQuotes = true;
                        } else {
                            argBuilder.Append(BACKSLASH, backslashcount/2);
                            argBuilder.Append(DOUBLE_QUOTE);
                        }
                        //Reset the Backslash count - we hit a double quote
                        backslashcount = 0;
                    } else if(commandString[index] == BACKSLASH) {
                        //Only increment the backslash count
                        backslashcount++;
                    } else {
                        //If we reach any other character, we can just insert the backslashes
                        //in it's entirety and go on (no need to reverse them)
                        if(backslashcount > 0) {
                            argBuilder.Append(BACKSLASH, backslashcount);
                            //Reset the backslash count
                            backslashcount = 0;
                        }
                        //No double quote and no whitespace means continue on
                        if(commandString[index] == WHITESPACE && !insideQuotes) {
                            //Add a new string item to the args array
                            args.Add(argBuilder.ToString());
                            //Reset the argBuilder
                            argBuilder.Length = 0;
                            hadQuotes = false;
                            //Process any trailing whitespace
                            while(index+1 < commandString.Length && commandString[index+1] == WHITESPACE) {
                                //If we hit this it's time to loop back around and add a new item to the args array
                                //The next letter is part of that array (presumably)
                                index++;
                            }
                        } else {
                            //Add the character to the argBuilder, it's not whitespace outside of quotes
                            argBuilder.Append(commandString[index]);
                        }
                    }
                }
                //Append any remaining backslashes (since we won't hit the else clause from above)
                if(backslashcount > 0) {
                    argBuilder.Append(BACKSLASH, backslashcount);
                }
                //Make sure we only add the last arg if it's not empty or was quoted
                if(argBuilder.Length > 0 || hadQuotes) {
                    //Parse any remaining argBuilder, since we are at the end
                    args.Add(argBuilder.ToString());
                }

            }
            return args.ToArray();
        }

        
        private const char BACKSLASH = '\\';
        private const char WHITESPACE = ' ';
        private const char DOUBLE_QUOTE = '"';


        /// <summary>
        /// Keys definitions by token Name using the comparer chosen by the parser, so lookups by
        /// string follow the parser's case rule.
        /// </summary>
        private sealed class CommandLineArgumentTokenCollection : KeyedCollection<string, CommandLineArgumentToken> {

            public CommandLineArgumentTokenCollection(IEqualityComparer<string> comparer) : base(comparer) {

            }


            protected override string GetKeyForItem(CommandLineArgumentToken item) {
                return item.Name;
            }

        }

    }

}

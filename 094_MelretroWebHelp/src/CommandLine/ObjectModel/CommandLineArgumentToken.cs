/*
 * Describes one expected switch: its name, how many values may follow it, how many times it may
 * appear and, optionally, the only position in the word list where it is recognised. All limits
 * are fixed at construction and exposed read-only. The shorter constructors chain into the full
 * one and fill in the defaults. The parser keys its definitions by Name, and IsMatch compares
 * names in the same culture-aware way as the rest of the parser.
 */
using System;


namespace Melretro.WebHelp.CommandLine.ObjectModel {
    internal class CommandLineArgumentToken {

        private const int DEFAULT_MIN_SIZE       = 0;
        private const int DEFAULT_MAX_SIZE       = 0;
        private const int DEFAULT_MIN_OCCURANCE  = 0;
        /// <summary>
        /// By default an argument is optional, may appear at most once and takes no values, and an
        /// OrdinalPosition of -1 means it may stand anywhere.
        /// </summary>
        private const int DEFAULT_MAX_OCCURANCE  = 1;
        private const int DEFAULT_ORDINAL_POSITION = -1;

        private readonly string name;
        private readonly int minSize;
        private readonly int maxSize;
        private readonly int minOccurance = DEFAULT_MIN_OCCURANCE;
        private readonly int maxOccurance = DEFAULT_MAX_OCCURANCE;
        private readonly int ordinalPosition = DEFAULT_ORDINAL_POSITION;

        
        public CommandLineArgumentToken(string name, int minSize, int maxSize, int minOccurance, int maxOccurance, int ordinalPosition) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            // Accepted ranges: both sizes 0 or more, MinOccurance 0 or more, MaxOccurance 1 or
            // more, and OrdinalPosition -1 or more.
            ArgumentHelper.AssertNotOutOfRange(minSize, DEFAULT_MIN_SIZE, int.MaxValue, "minOccurance");
            ArgumentHelper.AssertNotOutOfRange(maxSize, DEFAULT_MIN_SIZE, int.MaxValue, "maxOccurance");
            ArgumentHelper.AssertNotOutOfRange(minOccurance, DEFAULT_MIN_OCCURANCE, int.MaxValue, "minOccurance");
            ArgumentHelper.AssertNotOutOfRange(maxOccurance, DEFAULT_MIN_OCCURANCE + 1, int.MaxValue, "maxOccurance");
            ArgumentHelper.AssertNotOutOfRange(ordinalPosition, DEFAULT_ORDINAL_POSITION, int.MaxValue, "ordinalPosition");
            
            this.name = name;
            this.minSize = minSize;
            this.maxSize = maxSize;
            this.minOccurance = minOccurance;
            this.maxOccurance = maxOccurance;
            this.ordinalPosition = ordinalPosition;
        }

        public CommandLineArgumentToken(string name, int minSize, int maxSize, int minOccurance, int maxOccurance) : this(name, minSize, maxSize, minOccurance, maxOccurance, DEFAULT_ORDINAL_POSITION) { }

        public CommandLineArgumentToken(string name, int size, int minOccurance, int maxOccurance) : this(name, size, size, minOccurance, maxOccurance) { }

        /// <summary>
        /// A single size sets MinSize and MaxSize alike; for example new
        /// CommandLineArgumentToken("/out", 1) describes an optional, non-repeating /out followed
        /// by exactly one value.
        /// </summary>
        public CommandLineArgumentToken(string name, int size) : this(name, size, size, DEFAULT_MIN_OCCURANCE, DEFAULT_MAX_OCCURANCE) { }

        public CommandLineArgumentToken(string name) : this(name, DEFAULT_MIN_SIZE, DEFAULT_MAX_SIZE, DEFAULT_MIN_OCCURANCE, DEFAULT_MAX_OCCURANCE) { }


        public string Name {
            get {
                return this.name;
            }
        }

        public int MinSize {
            get {
                return this.minSize;
            }
        }

        public int MaxSize {
            get {
                return this.maxSize;
            }
        }
        
        public int MinOccurance {
            get {
                return this.minOccurance;
            }
        }

        public int MaxOccurance {
            get {
                return this.maxOccurance;
            }
        }

        public int OrdinalPosition {
            get {
                return this.ordinalPosition;
            }
        }


        public bool IsMatch(string name) {
            return IsMatch(name, false);
        }

        public bool IsMatch(string name, bool caseSensitive) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            return String.Compare(name, this.name, !caseSensitive) == 0;
        }


        /// <summary>
        /// Lets a token stand wherever a string name is expected; converting a null token throws
        /// NullReferenceException because the field is read directly.
        /// </summary>
        public static implicit operator string(CommandLineArgumentToken token) {
            return token.name;
        }


        public override string ToString() {
            return this.name;
        }

    }

}

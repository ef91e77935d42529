namespace Brabefen.Cloud.Redaction.Contracts
{
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

    using System;
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// Represents a special exception thrown when a file is detected as encrypted.
    /// </summary>
    public class PasswordProtectedException : Exception
    {
        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordProtectedException"/> class.
        /// </summary>
        public PasswordProtectedException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordProtectedException"/> class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public PasswordProtectedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordProtectedException"/> class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public PasswordProtectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion Public methods
    }

    /// <summary>
    /// Container class for the redaction command's editable options.
    /// </summary>
    public class RedactionCommandOptions
    {
        #region Private members

        /// <summary>
        /// The number of characters for the content replacement
        /// </summary>
        private const byte NumberOfCharactersInMask = 5;

        /// <summary>
        /// The default character for the text replacement
        /// </summary>
        private const char DefaultCharacterAsMask = '*';

        /// <summary>
        /// The replacement string used for redaction
        /// </summary>
        private string _replacementText;

        #endregion Private members

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="RedactionCommandOptions"/> class.
        /// </summary>
        /// <param name="wishlist">The wishlist to use for content replacement.</param>
        /// <param name="color">The color of the text used for replacement.</param>
        /// <param name="character">The character used for replacing the text or image contents.</param>
        /// <param name="canCleanAuthorship">If true, will clear out authorship.</param>
        /// <param name="canRedactChildFiles">If true, will redact child files.</param>
        public RedactionCommandOptions(IList<string> wishlist, string color, char? character, bool canCleanAuthorship, bool canRedactChildFiles)
        {
            Guard.ArgumentNotNull(wishlist, nameof(wishlist));

            this.WishlistToRedact = wishlist;
            this.Color = string.IsNullOrWhiteSpace(color) ? Color.Black : Color.FromName(color);
            this.Character = character == null ? RedactionCommandOptions.DefaultCharacterAsMask : character.GetValueOrDefault();
            this.CanCleanAuthorship = canCleanAuthorship;
            this.CanRedactChildFiles = canRedactChildFiles;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Specifies the color to use for the text replacement
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// Specifies the character to use for the text replacement
        /// </summary>
        public char Character { get; set; }

        /// <summary>
        /// Specifies if the redact tool should clean the authorship
        /// </summary>
        public bool CanCleanAuthorship { get; set; }

        /// <summary>
        /// Specifies the Regex timeout
        /// </summary>
        public TimeSpan RegexTimeout { get; set; }

        /// <summary>
        /// Specifies the enabled wishlist
        /// </summary>
        public IList<string> WishlistToRedact { get; set; }

        /// <summary>
        /// Sets whether or not child files should be recursively redacted.
        /// </summary>
        public bool CanRedactChildFiles { get; set; }

        #endregion

        #region Read-only Properties

        /// <summary>
        /// Gets the replacement text for content redaction.
        /// </summary>
        public string ReplacementText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_replacementText) || _replacementText[0] != this.Character)
                {
                    _replacementText = new string(this.Character, RedactionCommandOptions.NumberOfCharactersInMask);
                }

                return _replacementText;
            }
        }

        #endregion
    }
}

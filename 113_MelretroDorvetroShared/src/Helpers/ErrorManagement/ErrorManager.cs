using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Shared.Helpers.ErrorManagement
{
    /// <summary>
    /// Message validator manager to update a message from native code in our designed way.
    /// </summary>
    public static class ErrorManager
    {
        #region Public Methods

        /// <summary>
        /// Update the original database message to our predefined message variables.
        /// </summary>
        /// <param name="messages">The error messages to update</param>
        public static void UpdateOperationMessages(IList<OperationMessage> messages)
        { 
            //Check message is not null
            if (messages == null) return;

            //Update messages according to the regular expresion list.
            foreach (OperationMessage message in messages)
            {
                foreach (MessageValidator messageValidator in _messageRegexValidators)
                {
                    if (messageValidator.UpdateMessage(message))
                        break;
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Create MessageValidator properly set up to update error messages properly.
        /// </summary>
        /// <returns>Message Validators</returns>
        private static IList<MessageValidator> PopulateRegexValidators()
        {
            var results = new List<MessageValidator>();

            results.Add(new MessageValidator(ErrorMessages._SharedFolderUpdateMessage, _sharedFolderErrors));

            return results;
        }
        #endregion

        #region Private Variables
        

        /// <summary>
        /// Shared Folder Error Messages Regular expressions 
        /// </summary>
        private static readonly IList<string> _sharedFolderErrors = new List<string>
            {
                ErrorMessages._SharedFolderError01,
                ErrorMessages._SharedFolderError02,
                ErrorMessages._SharedFolderError03
            };

        /// <summary>
        /// The message validators. To easily add more regular expressions.
        /// </summary>
        private static readonly IList<MessageValidator> _messageRegexValidators = PopulateRegexValidators();
        
        #endregion

    }

    /// <summary>
    /// MessageValidator class to handle easily the message validation and so on.
    /// </summary>
    public class MessageValidator
    {

        #region Public Properties

        /// <summary>
        /// Regular Expression to validate messages.
        /// </summary>
        public Regex RegexValidator { get; set; }

        /// <summary>
        /// Message complement.
        /// </summary>
        public string ExtraMessage { get; set; }

        #endregion

        #region Constructs

        /// <summary>
        /// Constructor for the MessageValidator
        /// </summary>
        public MessageValidator(string extraMessage, IList<string> messages)
        {
            //Execute main logic to retrieve regular expression properties
            ExtraMessage = extraMessage;
            RegexValidator = new Regex(ConcatenateMessages(messages));
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Update message text applying the RegexValidator
        /// </summary>
        /// <param name="message">Original error message.</param>
        /// <returns>If message was updated or not.</returns>
        public bool UpdateMessage(OperationMessage message)
        {
            var updated = false;
            if (message != null && !string.IsNullOrEmpty(message.MessageText) && RegexValidator.IsMatch(message.MessageText))
            {
                message.MessageText = string.Format("{0}\n{1}", message.MessageText, ExtraMessage);
                updated = true;
            }
            return updated;
        }
        #endregion

        #region Private Methods

        private string ConcatenateMessages(IList<string> messages)
        {
            var regexExpression = string.Empty;
            if (messages != null)
            {
                regexExpression = string.Join(@"|" , messages.ToArray());
                regexExpression = regexExpression.Replace(@"||", "|");
            }
            return regexExpression;
        }
        #endregion

    }
}

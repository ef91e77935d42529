/*
 * Pairs an immutable code and level with editable text, and provides helpers that scan a message
 * list for a given level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    [Serializable]
    public sealed class OperationMessage
    {
        private readonly OperationMessageLevel messageLevel;
        public OperationMessageLevel MessageLevel
        {
            get { return messageLevel; }
        }

        private readonly int messageCode;
        public int MessageCode
        {
            get { return messageCode; }
        }

        /// <summary>
        /// Unlike the code and the level, the text can be replaced after construction through the
        /// setter.
        /// </summary>
        private string messageText;
        public string MessageText
        {
            get { return messageText; }
            set { messageText = value; }
        }

        public OperationMessage(int messageCode, string messageText, OperationMessageLevel messageLevel)
        {
            this.messageCode = messageCode;
            this.messageLevel = messageLevel;
            this.messageText = messageText;
        }

        /// <summary>
        /// Any stops at the first Warning it finds. An empty list gives false, a null list throws
        /// ArgumentNullException, and a null element throws when it is reached. Example: a list
        /// holding one Warning message returns true here and false from ErrorsExist.
        /// </summary>
        public static bool WarningsExist(IList<OperationMessage> operationMessages)
        {
            return operationMessages.Any(operationMessage => operationMessage.MessageLevel == OperationMessageLevel.Warning);
        }
        public static bool ErrorsExist(IList<OperationMessage> operationMessages)
        {
            return operationMessages.Any(operationMessage => operationMessage.MessageLevel == OperationMessageLevel.Error);
        }
    }
}

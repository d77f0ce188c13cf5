/*
 * Result of a message read: the returned CanFdMessage list plus counts of requested, serialized
 * and remaining messages, an overflow byte and whether receive timestamps are present.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class CanReadMessagesResponse
    {
        public byte Overflow;
        public bool ContainsRxTimestamp;
        public int NumberRequestedMessages;
        public int NumberSerializedMessages;
        public int NumberRemainingMessages;
        /// <summary>
        /// Left null by the parameterless constructor; only the full constructor assigns a list.
        /// </summary>
        public List<CanFdMessage> Messages;

        public CanReadMessagesResponse()
        {
        }

        public CanReadMessagesResponse(byte overflow, bool containsRxTimestamp, int numberRequestedMessages, 
                                       int numberSerializedMessages, int numberRemainingMessages, 
                                       List<CanFdMessage> messages)
        {
            Overflow = overflow;
            ContainsRxTimestamp = containsRxTimestamp;
            NumberRequestedMessages = numberRequestedMessages;
            NumberSerializedMessages = numberSerializedMessages;
            NumberRemainingMessages = numberRemainingMessages;
            Messages = messages;
        }
    }
}

/*
 * Holds one received message as parsed from a modem listing; setting Message also splits it into
 * space-separated words that getMessageLevel returns by position.
 */
using System;
using System.Collections.Generic;

namespace SMSGateway
{
    public class ShortMessageCollection : List<ShortMessage> { }

    public class ShortMessage
    {
        string message;
        string[] messageSplit;

        public int Index { get; set; }
        public string Status { get; set; }
        public string Sender { get; set; }
        public string Alphabet { get; set; }
        public string Sent { get; set; }
        public string Response { get; set; }
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                messageSplit = message.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Returns the word at that zero-based position, or empty past the end; for "light on
        /// kitchen", level 2 is "kitchen" and level 3 is empty.
        /// </summary>
        public string getMessageLevel(int level)
        {
            if (messageSplit.Length <= level)
                return string.Empty;
            else
                return messageSplit[level];
        }
    }
}

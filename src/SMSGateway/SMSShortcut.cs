/*
 * Serializable shortcut table: each entry maps an incoming message text to the command text that
 * replaces it.
 */
using System;
using System.Collections.Generic;

namespace SMSGateway
{
    [Serializable]
    public class SMSShortcutCollection : List<SMSShortcut> { }

    [Serializable]
    public class SMSShortcut
    {
        public string Shortcut { set; get; }
        public string Command { set; get; }
    }
}

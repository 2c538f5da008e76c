/*
 * Root of the saved driver settings: the debug logging switch and the list of broker connections.
 */
using System;
using System.Collections.Generic;

namespace MQTTClientDriver
{
    [Serializable]
    public class MQTTClientSettings
    {
        public Boolean DebugMode { get; set; }
        public List<MQTTConnection> ConnectionList = new List<MQTTConnection>();

        public MQTTClientSettings()
        {
        }
    }
}

/*
 * Links one driver property name to an MQTT publish topic and a subscribe topic, each with its QoS
 * level.
 */
using System;

namespace MQTTClientDriver
{
    [Serializable]
    public class MQTTProperty
    {
        public String Property { get; set; }
        public String PubTopic { get; set; }
        public int PubQaS { get; set; }
        public bool PubRetain { get; set; }
        public String SubTopic { get; set; }
        public int SubQaS { get; set; }
    }
}

/*
 * One broker connection: its saved host, port, client id, credentials and nodes, plus the runtime
 * client and event handler that connect fills in and XmlIgnore keeps out of the file.
 */
using MqttLib;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MQTTClientDriver
{
    [Serializable]
    public class MQTTConnection
    {
        public int Id { get; set; }
        public String Hostname { get; set; }
        public int Port { get; set; }
        public String Clientid { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }

        [XmlIgnore]
        public IMqtt Client;

        [XmlIgnore]
        public MQTTEventHandler Eh;

        public List<MQTTNode> NodeList = new List<MQTTNode>();

        public MQTTConnection()
        {
            this.Id = 0;
            this.Hostname = "";
            this.Port = 0;
            this.Clientid = "";
            this.Username = "";
            this.Password = "";
        }
    }
}

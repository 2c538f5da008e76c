/*
 * Exposes a set of MQTT broker connections as one driver for the generic driver framework. Each
 * connection has nodes, and each node has properties mapped to topics. The configuration calls
 * take and return JSON or "1"/"0" strings and edit the Settings tree. Most of them then close
 * every broker client, reconnect if the driver is enabled, and save Settings as XML. Incoming
 * publishes and connection status reach the host through MessageReceived, and outgoing values
 * arrive through addToSendQueue to be published. Settings start empty, with debug logging on,
 * until LoadConfig replaces them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using GenericDriver;
using Newtonsoft.Json;
using SystemLogger;
using System.IO;
using System.Xml.Serialization;
using MqttLib;

namespace MQTTClientDriver
{
    public class MQTTClient : DriverBase, DriverInterface
    {
        /// <summary>
        /// File name that SaveConfig and LoadConfig combine with CONFIG under the application base
        /// directory.
        /// </summary>
        private const String MQTTCLIENT_CONFIG_FILE = "MQTTClient.xml";
        private const String CONFIG = "config";
        /// <summary>
        /// Set by connect, true only when no connection threw during setup; cleared by disconnect.
        /// </summary>
        private Boolean _connected = false;
        /// <summary>
        /// Not part of Settings, so it is not saved and starts false on every new instance;
        /// connections are only opened after SetIsEnabled("1").
        /// </summary>
        private Boolean _isEnabled;

        public override string Domain
        {
            get { return Domains.MQTTCLIENT; }
        }

        public Boolean IsConnected
        {
            get { return this._connected; }
        }

        public MQTTClientSettings Settings { get; set; }

        public MQTTClient()
        {
            // Defaults used until LoadConfig swaps in the whole deserialized Settings object.
            this.Settings = new MQTTClientSettings();
            this.Settings.DebugMode = true;
            this._connected = false;
        }

        public String GetDebugMode()
        {
            if (this.Settings.DebugMode)
                return "1";
            else
                return "0";
        }

        public String SetDebugMode(String mode)
        {
            // Any value other than "1", null included, turns debug logging off, and the change is
            // saved at once.
            this.Settings.DebugMode = mode == "1" ? true : false;
            this.SaveConfig();
            if (this.Settings.DebugMode)
            {
                return "1";
            }
            else
            {
                return "0";
            }
        }

        public event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;

        public String GetIsEnabled()
        {
            if (this._isEnabled)
                return "1";
            else
                return "0";
        }

        /// <summary>
        /// Enabling opens the broker connections, then closes and reopens them, and the reply is
        /// "1" whenever value is "1", whatever connect returned.
        /// </summary>
        public String SetIsEnabled(String value)
        {
            String result;
            if (value == "1")
            {
               
                Boolean connected = this.connect();
                result = connected ? "1" : "0";
                this._isEnabled = true;
                this.disconnect();
                this.connect();
                result = "1";
            }
            else
            {
                // disconnect runs while _isEnabled is still true, so the per-node
                // STATUS_CONNECTION "0" it sends still passes MessageReceived's enabled check;
                // swapping these two lines would drop those updates.
                this.disconnect();
                this._isEnabled = false;
                result = "0";
            }
            this.SaveConfig();
            return result;
        }

        /// <summary>
        /// The new connection gets the smallest positive id not in use, e.g. existing ids 1, 2, 4
        /// give 3 and an empty list gives 1; any Id in the JSON is overwritten.
        /// </summary>
        public String ConnectionAdd(String data)
        {
            MQTTConnection newConn = JsonConvert.DeserializeObject<MQTTConnection>(data);
            int newId = 0;
            Boolean checkId = true;
            while (checkId)
            {
                newId = newId + 1;
                checkId = false;
                foreach (MQTTConnection conn in this.Settings.ConnectionList)
                {
                    if (conn.Id == newId)
                    {
                        checkId = true;
                        break;
                    }
                }
            }
            // Clients are dropped before the list changes and rebuilt only when enabled, so the
            // new connection gets its own client and handler.
            this.disconnect();
            newConn.Id = newId;
            this.Settings.ConnectionList.Add(newConn);
            if (this._isEnabled)
                this.connect();
            this.SaveConfig();
            return "1";
        }

        public String ConnectionList()
        {
            return JsonConvert.SerializeObject(Settings.ConnectionList);
        }

        /// <summary>
        /// Matches by comparing the id's decimal text with the argument, so "01" finds nothing; an
        /// unknown id still restarts the clients and returns "1".
        /// </summary>
        public String ConnectionRemove(String id)
        {
            this.disconnect();
            foreach (MQTTConnection conn in this.Settings.ConnectionList)
            {
                if (conn.Id.ToString() == id)
                {
                    this.Settings.ConnectionList.Remove(conn);
                    // Leaving right after Remove keeps the foreach from advancing over the changed
                    // list, which would throw.
                    break;
                }
            }

            if (this._isEnabled)
                this.connect();
            this.SaveConfig();
            return "1";
        }

        /// <summary>
        /// Returns an empty string when no connection has this id.
        /// </summary>
        public String ConnectionGet(String id)
        {
            String json = "";
            foreach (MQTTConnection conn in this.Settings.ConnectionList)
            {
                if (conn.Id.ToString() == id)
                {
                    json = JsonConvert.SerializeObject(conn);
                    break;
                }
            }
            return json;
        }

        /// <summary>
        /// Only host, port, client id and credentials are copied, so the connection keeps its Id
        /// and NodeList; an unknown Id changes nothing but still restarts the clients.
        /// </summary>
        public String ConnectionEdit(String data)
        {
            this.disconnect();
            MQTTConnection newEdit = JsonConvert.DeserializeObject<MQTTConnection>(data);
            foreach (MQTTConnection conn in Settings.ConnectionList)
            {
                if (conn.Id == newEdit.Id)
                {
                    conn.Hostname = newEdit.Hostname;
                    conn.Port = newEdit.Port;
                    conn.Clientid = newEdit.Clientid;
                    conn.Username = newEdit.Username;
                    conn.Password = newEdit.Password;
                    break;
                }
            }

            if (this._isEnabled)
                this.connect();
            this.SaveConfig();
            return "1";
        }    

        /// <summary>
        /// The node joins the connection named by its ConnectionId, with the same lowest-free id
        /// rule applied only among that connection's nodes. Two connections can therefore both have
        /// node 1, and the N&lt;connection&gt;S&lt;node&gt; address keeps them apart. With no
        /// matching connection nothing is added and "1" is still returned.
        /// </summary>
        public String NodeAdd(String data)
        {
            MQTTNode newNode = JsonConvert.DeserializeObject<MQTTNode>(data);
            foreach (MQTTConnection conn in this.Settings.ConnectionList)
            {
                if (conn.Id == newNode.ConnectionId)
                {
                    int newId = 0;
                    Boolean checkId = true;
                    while (checkId)
                    {
                        newId = newId + 1;
                        checkId = false;
                        foreach (MQTTNode node in conn.NodeList)
                        {
                            if (newId == node.Id)
                            {
                                checkId = true;
                                break;
                            }
                        }
                    }
                    this.disconnect();
                    newNode.Id = newId;
                    conn.NodeList.Add(newNode);
                    // A module with this domain and address is registered as a digital output only
                    // if none exists yet, so an existing one is reused.
                    Module newModule = GenericDriver.Modules.Instance.ModuleList.Find(mc => (mc.Domain == this.Domain && mc.Address == newNode.Address));
                    if (newModule == null)
                    {
                        GenericDriver.Modules.Instance.Add(new GenericDriver.Module() { Address = newNode.Address, Domain = this.Domain, DeviceType = GenericDriver.Module.DeviceTypes.S_DIGITAL_OUTPUT });
                        GenericDriver.Modules.Instance.SaveModules();
                    }

                    if (this._isEnabled)
                        this.connect();
                    this.SaveConfig();
                    break;
                }
            }
            return "1";
        }

        /// <summary>
        /// Flattens the nodes of all connections into one JSON array; each node carries its
        /// ConnectionId.
        /// </summary>
        public String NodeList()
        {
            List<MQTTNode> nodeout = new List<MQTTNode>();
            foreach (MQTTConnection conn in this.Settings.ConnectionList)
            {
                foreach (MQTTNode nodeitem in conn.NodeList)
                {
                    nodeout.Add(nodeitem);
                }
            }
            return JsonConvert.SerializeObject(nodeout);
        }

        /// <summary>
        /// The break leaves only the inner loop, so when several connections hold a node with this
        /// id, the one from the last such connection is returned; no match gives an empty string.
        /// </summary>
        public String NodeGet(String id)
        {
            String json = "";
            foreach (MQTTConnection conn in this.Settings.ConnectionList)
            {
                foreach (MQTTNode nodeitem in conn.NodeList)
                {
                    if (nodeitem.Id.ToString() == id)
                    {
                        json = JsonConvert.SerializeObject(nodeitem);
                        break;
                    }
                }
            }
            return json;
        }

        /// <summary>
        /// Because break exits only the inner loop, a node with this id is removed, with its
        /// module, from every connection that has one, and each removal restarts the clients and
        /// saves.
        /// </summary>
        public String NodeRemove(String id)
        {
            foreach (MQTTConnection conn in this.Settings.ConnectionList)
            {
                foreach (MQTTNode nodeitem in conn.NodeList)
                {
                    if (nodeitem.Id.ToString() == id)
                    {
                        this.disconnect();
                        Module existingModule = GenericDriver.Modules.Instance.ModuleList.Find(mc => (mc.Domain == this.Domain && mc.Address == nodeitem.Address));
                        if (existingModule != null)
                        {
                            GenericDriver.Modules.Instance.ModuleList.Remove(existingModule);
                            GenericDriver.Modules.Instance.SaveModules();
                        }

                        conn.NodeList.Remove(nodeitem);
                        if (this._isEnabled)
                            this.connect();
                        this.SaveConfig();
                        break;
                    }
                }
            }
            return "1";
        }

        /// <summary>
        /// The stored node is replaced by the deserialized object rather than updated field by
        /// field, so the data needs its full PropertyList; matching by Id covers every connection,
        /// as in NodeRemove.
        /// </summary>
        public String NodeEdit(String data)
        {
            MQTTNode newEdit = JsonConvert.DeserializeObject<MQTTNode>(data);
            foreach (MQTTConnection conn in this.Settings.ConnectionList)
            {
                foreach (MQTTNode nodeitem in conn.NodeList)
                {
                    if (nodeitem.Id == newEdit.Id)
                    {
                        this.disconnect();
                        // Remove then Add moves the node to the end of the list, and the break
                        // that follows is required because the list changed during the foreach.
                        conn.NodeList.Remove(nodeitem);
                        conn.NodeList.Add(newEdit);

                        if (this._isEnabled)
                            this.connect();
                        this.SaveConfig();
                        break;
                    }
                }
            }
            return "1";
        }

        public Boolean IsDeviceConnected()
        {
            return this._connected;
        }

        /// <summary>
        /// Deletes any existing file, then writes Settings as indented XML; Client and Eh are left
        /// out through XmlIgnore. A failure such as a missing config directory is logged as a
        /// warning and reported by returning false.
        /// </summary>
        public Boolean SaveConfig()
        {
            Boolean result = false;
            try
            {
                String config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, MQTTCLIENT_CONFIG_FILE);
                if (File.Exists(config))
                {
                    File.Delete(config);
                }
               
                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
                xmlWriterSettings.Indent = true;
                XmlSerializer serializer = new XmlSerializer(this.Settings.GetType());
                XmlWriter xmlWriter = XmlWriter.Create(config, xmlWriterSettings);
                serializer.Serialize(xmlWriter, this.Settings);
                xmlWriter.Close();
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this.Domain, Level = Logger.LogLevel.WARNING, Description = ex.Message + "/n" + ex.StackTrace });
            }
            return result;
        }

        /// <summary>
        /// A file that cannot be opened is logged by the outer catch. A file that opens but fails
        /// to deserialize is silently ignored by the inner catch, and Settings stays as it was. DTD
        /// processing is prohibited and no resolver is set, so no external entities are fetched.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MQTTClientSettings));
                String config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, MQTTCLIENT_CONFIG_FILE);
                StreamReader stream = new StreamReader(config);
                try
                {
                    this.Settings = (MQTTClientSettings)serializer.Deserialize(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                }
                catch 
                {
                    //Catch here if there is a bad message in the XML file, So it wont crash the whole driver at startup.
                }
                stream.Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this.Domain, Level = Logger.LogLevel.WARNING, Description = ex.Message + "/n" + ex.StackTrace });
            }
        }

        /// <summary>
        /// Builds a fresh client for every connection and starts it. _connected starts true and is
        /// cleared by any connection whose setup throws, so the result is true only when all
        /// succeed, and also with no connections.
        /// </summary>
        private Boolean connect()
        {
            if (this.Settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this.Domain, Level = Logger.LogLevel.INFO, Description = "MQTT client Connect" });
            }

            this._connected = true;
            foreach (MQTTConnection conn in this.Settings.ConnectionList)
            {
                try
                {
                    // A blank client id is replaced by a new GUID, which stays in Settings and is
                    // written out by the next SaveConfig.
                    if (conn.Clientid.Equals(""))
                        conn.Clientid = Guid.NewGuid().ToString();

                    if ((conn.Username).Equals(""))
                        conn.Client = MqttClientFactory.CreateClient("tcp://" + conn.Hostname + ":" + conn.Port, conn.Clientid, null, null, null);
                    else
                        conn.Client = MqttClientFactory.CreateClient("tcp://" + conn.Hostname + ":" + conn.Port, conn.Clientid, conn.Username, conn.Password, null);

                    //Setup the event handlers
                    conn.Eh = new MQTTEventHandler(this, conn);
                    // Handlers are attached before Connect so they are in place when the
                    // connection completes and client_Connected subscribes the topics.
                    conn.Client.Connected += new ConnectionDelegate(conn.Eh.client_Connected);
                    conn.Client.PublishArrived += new PublishArrivedDelegate(conn.Eh.client_PublishArrived);
                    conn.Client.ConnectionLost += new ConnectionDelegate(conn.Eh.client_ConnectionLost);
                    //Connect to the broker
                    conn.Client.Connect(true);
                }
                catch(Exception ex)
                {
                    Logger.Instance.WriteToLog(new LogEntry { Domain = this.Domain, Level = Logger.LogLevel.WARNING, Description = ex.Message + "/n" + ex.StackTrace });
                    this._connected = false;
                }
            }
            return this._connected;
        }
    

        /// <summary>
        /// Closes and detaches every client, then reports STATUS_CONNECTION "0" for each node, even
        /// for connections that had no client. Removal with new delegate instances works because
        /// delegates compare equal by target and method. An exception stops the loop for the
        /// remaining connections, but _connected is still cleared.
        /// </summary>
        private void disconnect()
        {
            if (this.Settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this.Domain, Level = Logger.LogLevel.INFO, Description = "MQTT client Disconnect"});
            }

            try
            {
                foreach (MQTTConnection conn in this.Settings.ConnectionList)
                {
                    if (conn.Client != null)
                    {
                        if (conn.Client.IsConnected)
                            conn.Client.Disconnect();
                        conn.Client.Connected -= new ConnectionDelegate(conn.Eh.client_Connected);
                        conn.Client.PublishArrived -= new PublishArrivedDelegate(conn.Eh.client_PublishArrived);
                        conn.Client.ConnectionLost -= new ConnectionDelegate(conn.Eh.client_ConnectionLost);
                        conn.Client = null; //Let garbage collection clean up afterwards
                    }

                    foreach (MQTTNode nodeitem in conn.NodeList)
                    {
                        MessageReceived(new DriverPropertyChangedData() { Domain = this.Domain, Address = nodeitem.Address, Property = ModuleParameter.STATUS_CONNECTION, Value="0" });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this.Domain, Level = Logger.LogLevel.WARNING, Description = ex.Message + "/n" + ex.StackTrace });
            }

            this._connected = false;
        }

        /// <summary>
        /// Nothing is forwarded while the driver is disabled or no host handler is attached;
        /// exceptions from the handler are logged instead of reaching the event's source.
        /// </summary>
        public void MessageReceived(DriverPropertyChangedData data)
        {
            //Called from the Event and sends the event up to the main program.
            try
            {
                if (this.DriverPropertyChangedEvent != null)
                {
                    if (this._isEnabled)
                        this.DriverPropertyChangedEvent(data);
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this.Domain, Level = Logger.LogLevel.WARNING, Description = ex.Message + "/n" + ex.StackTrace });
            }
        }

        /// <summary>
        /// For each connection only the first node whose address matches is used, because the break
        /// follows the first address match. The value is published on the PubTopic of every
        /// property with the same name while that connection's client reports connected. Each
        /// publish is then raised to the host as a property change with the same value.
        /// </summary>
        public override void addToSendQueue(DriverPropertyChangedData sendVal)
        {
            try
            {
                if (this._isEnabled)
                {
                    foreach (MQTTConnection conn in this.Settings.ConnectionList)
                    {
                        foreach (MQTTNode nodeitem in conn.NodeList)
                        {
                            if (nodeitem.Address.Equals(sendVal.Address))
                            {
                                foreach (MQTTProperty mqtpProp in nodeitem.PropertyList)
                                {
                                    if (mqtpProp.Property.Equals(sendVal.Property) && conn.Client.IsConnected)
                                    {
                                        //We have a topic to contact the master, so we publish what value was set.
                                        conn.Client.Publish(mqtpProp.PubTopic, sendVal.Value, (QoS)mqtpProp.PubQaS, mqtpProp.PubRetain);
                                        this.DriverPropertyChangedEvent(new DriverPropertyChangedData() { Domain = this.Domain, Address = sendVal.Address, Property = sendVal.Property, Value = sendVal.Value });
                                    }
                                }
                                break;
                            }
                        }
                    }

                }                
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this.Domain, Level = Logger.LogLevel.WARNING, Description = ex.Message + "/n" + ex.StackTrace });
            }
        }
    }
}

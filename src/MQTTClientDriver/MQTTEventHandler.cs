/*
 * Routes one connection's client callbacks back to the driver that owns it, and connect creates
 * one handler per connection and wires these three methods to the client's events. On connect it
 * subscribes the node topics and reports each node as connected, while on loss it reports each
 * node as disconnected. Each arriving publish is matched against node properties. All updates go
 * through the driver's MessageReceived, which drops them while the driver is disabled.
 */
using MqttLib;
using GenericDriver;
using System;
using SystemLogger;

namespace MQTTClientDriver
{
    public class MQTTEventHandler
    {
        private MQTTClient _cli;
        private MQTTConnection _conn;

        public MQTTEventHandler(MQTTClient cli, MQTTConnection conn)
        {
            this._cli = cli;
            this._conn = conn;

        }
        public void client_Connected(object sender, EventArgs e)
        {
            foreach (MQTTNode nodeitem in this._conn.NodeList)
            {
                foreach (MQTTProperty mqtpProp in nodeitem.PropertyList)
                {
                    // Only properties with both a property name and a subscribe topic are
                    // subscribed, at SubQaS cast to the library's QoS type.
                    if ((!mqtpProp.Property.Equals("")) && (!mqtpProp.SubTopic.Equals("")))
                    {
                        this._conn.Client.Subscribe(mqtpProp.SubTopic, (QoS)mqtpProp.SubQaS);
                    }
                }

                // Sent per node after its topics are subscribed, even for a node with no
                // properties.
                this._cli.MessageReceived(new DriverPropertyChangedData() { Domain = this._cli.Domain, Address = nodeitem.Address, Property = ModuleParameter.STATUS_CONNECTION, Value = "1" });
            }
        }

        public bool client_PublishArrived(object sender, PublishArrivedArgs e)
        {

            if (this._cli.Settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this._cli.Domain, Level = Logger.LogLevel.INFO, Description = "Received Message Topic: " + e.Topic + ", payload: " + (String)e.Payload });
            }

            foreach (MQTTNode nodeitem in this._conn.NodeList)
            {
                foreach (MQTTProperty mqtpProp in nodeitem.PropertyList)
                {
                    // The topic must equal SubTopic exactly, and every property on this connection
                    // subscribed to that topic receives the payload as its new value.
                    if ((!mqtpProp.Property.Equals("")) && (mqtpProp.SubTopic.Equals(e.Topic)))
                    {
                        this._cli.MessageReceived(new DriverPropertyChangedData() { Domain = this._cli.Domain, Address = nodeitem.Address, Property = mqtpProp.Property, Value = (string)e.Payload });
                    }
                }
            }
          
            return true;
        }

        public void client_ConnectionLost(object sender, EventArgs e)
        {
            if (this._cli.Settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this._cli.Domain, Level = Logger.LogLevel.INFO, Description = "Client connection lost: " + this._conn.Id});
            }

            try
            {
                foreach (MQTTNode nodeitem in this._conn.NodeList)
                {
                    this._cli.MessageReceived(new DriverPropertyChangedData() { Domain = this._cli.Domain, Address = nodeitem.Address, Property = ModuleParameter.STATUS_CONNECTION, Value = "0" });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = this._cli.Domain, Level = Logger.LogLevel.WARNING, Description = ex.Message + "/n" + ex.StackTrace });
            }
        }
    }
}

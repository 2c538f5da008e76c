// Stand-in for MqttLib, the MQTT client library that the MQTT client driver was written against and
// that no registry serves: the members the driver calls, handing the MQTT work on to MQTTnet.
using System;
using System.Text;
using MQTTnet;
using MQTTnet.Protocol;

namespace MqttLib
{
    public enum QoS
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }

    public delegate void ConnectionDelegate(object sender, EventArgs e);

    public delegate bool PublishArrivedDelegate(object sender, PublishArrivedArgs e);

    public class PublishArrivedArgs : EventArgs
    {
        public PublishArrivedArgs(string topic, object payload)
        {
            Topic = topic;
            Payload = payload;
        }

        public string Topic { get; private set; }
        public object Payload { get; private set; }
    }

    public interface IMqtt
    {
        event ConnectionDelegate Connected;
        event ConnectionDelegate ConnectionLost;
        event PublishArrivedDelegate PublishArrived;

        bool IsConnected { get; }
        void Connect(bool cleanStart);
        void Disconnect();
        void Subscribe(string topic, QoS qos);
        void Publish(string topic, string payload, QoS qos, bool retain);
    }

    public static class MqttClientFactory
    {
        // connectionString: tcp://host:port
        public static IMqtt CreateClient(string connectionString, string clientId, string username, string password, object persistence)
        {
            Uri uri = new Uri(connectionString);
            MqttClientOptionsBuilder builder = new MqttClientOptionsBuilder().WithTcpServer(uri.Host, uri.Port).WithClientId(clientId);
            if (username != null)
            {
                builder = builder.WithCredentials(username, password);
            }
            return new MqttConnection(builder);
        }
    }

    class MqttConnection : IMqtt
    {
        private readonly IMqttClient _client;
        private readonly MqttClientOptionsBuilder _options;
        private volatile bool _disconnecting;

        public event ConnectionDelegate Connected;
        public event ConnectionDelegate ConnectionLost;
        public event PublishArrivedDelegate PublishArrived;

        public MqttConnection(MqttClientOptionsBuilder options)
        {
            _options = options;
            _client = new MQTTnet.MqttClientFactory().CreateMqttClient();
            _client.ApplicationMessageReceivedAsync += e =>
            {
                PublishArrivedDelegate handler = PublishArrived;
                if (handler != null)
                {
                    handler(this, new PublishArrivedArgs(e.ApplicationMessage.Topic, Encoding.UTF8.GetString(e.ApplicationMessage.Payload)));
                }
                return System.Threading.Tasks.Task.CompletedTask;
            };
            _client.DisconnectedAsync += e =>
            {
                ConnectionDelegate handler = ConnectionLost;
                if (e.ClientWasConnected && !_disconnecting && handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
                return System.Threading.Tasks.Task.CompletedTask;
            };
        }

        public bool IsConnected
        {
            get { return _client.IsConnected; }
        }

        public void Connect(bool cleanStart)
        {
            _disconnecting = false;
            _client.ConnectAsync(_options.WithCleanSession(cleanStart).Build()).GetAwaiter().GetResult();
            ConnectionDelegate handler = Connected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Disconnect()
        {
            _disconnecting = true;
            _client.DisconnectAsync(new MqttClientDisconnectOptions()).GetAwaiter().GetResult();
        }

        public void Subscribe(string topic, QoS qos)
        {
            _client.SubscribeAsync(topic, (MqttQualityOfServiceLevel)qos).GetAwaiter().GetResult();
        }

        public void Publish(string topic, string payload, QoS qos, bool retain)
        {
            _client.PublishStringAsync(topic, payload, (MqttQualityOfServiceLevel)qos, retain).GetAwaiter().GetResult();
        }
    }
}

/*
 * The MQTTClient driver is run against a real mosquitto broker, which IClassFixture starts once
 * for the whole class. A separate "probe" client from MqttLib plays the outside device, publishing
 * and subscribing. Connections and nodes are configured through JSON commands. NODE ties
 * Sensor.DigitalValue to publishing on lamp/set and subscribing to lamp/state on connection 1.
 * Messages arrive on other threads, so the tests wait for event lines in Output rather than
 * checking them at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GenericDriver;
using MQTTClientDriver;
using MqttLib;
using Xunit;

namespace DriverTests
{
    // A mosquitto of the tests' own, on 127.0.0.1 at a free port.
    public class Broker : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the port is chosen before the
        /// config file naming it is written.
        /// </summary>
        public readonly int Port = FreePort();
        private readonly Process _process;

        public Broker()
        {
            // The broker listens only on loopback and accepts clients without credentials. The
            // file name carries the port, so two brokers never share a config.
            string config = Path.Combine(Path.GetTempPath(), "drivertests-mosquitto-" + Port + ".conf");
            File.WriteAllText(config, "listener " + Port + " 127.0.0.1\nallow_anonymous true\n");
            _process = Process.Start(new ProcessStartInfo("mosquitto", "-c " + config) { UseShellExecute = false });
            // The loop tries a TCP connection every 50 ms until one succeeds. Once the 10-second
            // deadline has passed, the exception filter no longer matches, so the SocketException
            // escapes and the fixture fails.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Dispose();
                    break;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the operating system choose a free port. Stopping the listener releases
            // it for the caller, so a port obtained this way has nothing listening on it, which
            // the last test uses as an unreachable broker.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The process is killed and awaited so the broker has exited before the next test
            // class starts its own.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    public class MQTTClientTests : HostTest, IClassFixture<Broker>
    {
        /// <summary>
        /// NODE has no Id. The tests expect it to become node 1 with the module address N1S1 and
        /// the device type S_DIGITAL_OUTPUT.
        /// </summary>
        private const string NODE = "{\"ConnectionId\":1,\"PropertyList\":[{\"Property\":\"Sensor.DigitalValue\",\"PubTopic\":\"lamp/set\",\"SubTopic\":\"lamp/state\"}]}";
        private readonly Broker _broker;

        public MQTTClientTests(Broker broker)
        {
            _broker = broker;
        }

        private string Connection(int port)
        {
            // The connection JSON carries no Id. The tests expect connections to be numbered 1, 2,
            // … in the order they are added.
            return "{\"Hostname\":\"127.0.0.1\",\"Port\":" + port + "}";
        }

        private IMqtt Probe()
        {
            // A null username means the probe connects without credentials. Tests that create a
            // probe disconnect it at their end.
            IMqtt probe = MqttClientFactory.CreateClient("tcp://127.0.0.1:" + _broker.Port, "probe", null, null, null);
            probe.Connect(true);
            return probe;
        }

        [Fact]
        public void ConnectionsAreKeptInTheConfigAndRestored()
        {
            // The driver is never enabled in this test, so ports 1883 and 1884 need no broker.
            Assert.Equal("1", Run("MQTTClient ConnectionAdd " + Connection(1883)));
            Assert.Equal("1", Run("MQTTClient ConnectionAdd " + Connection(1884)));
            Assert.Contains("\"Port\":1884", Run("MQTTClient ConnectionList"));
            // ConnectionEdit identifies the connection to change by the Id inside the JSON.
            Assert.Equal("1", Run("MQTTClient ConnectionEdit {\"Id\":2,\"Hostname\":\"localhost\",\"Port\":1885}"));

            Restart();

            Assert.Contains("\"Hostname\":\"localhost\",\"Port\":1885", Run("MQTTClient ConnectionGet 2"));
            // After connection 1 is removed, connection 2 keeps its Id, so ids are not renumbered.
            // A connection that is missing answers an empty string.
            Assert.Equal("1", Run("MQTTClient ConnectionRemove 1"));
            Assert.Equal("", Run("MQTTClient ConnectionGet 1"));
            Assert.Contains("\"Id\":2", Run("MQTTClient ConnectionList"));
        }

        [Fact]
        public void NodesAreKeptWithTheirModules()
        {
            Run("MQTTClient ConnectionAdd " + Connection(_broker.Port));
            Assert.Equal("1", Run("MQTTClient NodeAdd " + NODE));
            // The modules.xml check comes before any restart, so NodeAdd must save the module at
            // once.
            Assert.Equal(GenericDriver.Module.DeviceTypes.S_DIGITAL_OUTPUT, Modules.Instance.Find("MQTTClient", "N1S1").DeviceType);
            Assert.Contains("N1S1", File.ReadAllText(Path.Combine(ConfigDirectory, "modules.xml")));
            Assert.Contains("\"Address\":\"N1S1\"", Run("MQTTClient NodeList"));

            // NodeEdit needs the node Id, which is inserted after ConnectionId. The publish topic
            // is changed to lamp/switch so that NodeGet can show the edit.
            Run("MQTTClient NodeEdit " + NODE.Replace("\"ConnectionId\":1,", "\"ConnectionId\":1,\"Id\":1,").Replace("lamp/set", "lamp/switch"));
            Assert.Contains("lamp/switch", Run("MQTTClient NodeGet 1"));

            Assert.Equal("1", Run("MQTTClient NodeRemove 1"));
            Assert.Null(Modules.Instance.Find("MQTTClient", "N1S1"));
            // An empty node list answers as the JSON array "[]".
            Assert.Equal("[]", Run("MQTTClient NodeList"));
        }

        [Fact]
        public void EnablingConnectsAndDisablingDisconnects()
        {
            Run("MQTTClient ConnectionAdd " + Connection(_broker.Port));
            Run("MQTTClient NodeAdd " + NODE);

            Assert.Equal("1", Run("MQTTClient SetIsEnabled 1"));
            // The connection event is awaited, so connecting may finish after SetIsEnabled has
            // answered.
            Assert.True(Output.WaitFor("event MQTTClient N1S1 Status.Connection 1"));
            Assert.Equal("1", Run("MQTTClient GetIsEnabled"));
            Assert.Equal("True", Run("MQTTClient IsDeviceConnected"));

            // Clearing first makes sure the Contains check below cannot be satisfied by an earlier
            // line.
            Output.Clear();
            Assert.Equal("0", Run("MQTTClient SetIsEnabled 0"));
            // Contains is used here without waiting, so the test expects the Status.Connection 0
            // event to be printed before SetIsEnabled 0 returns.
            Assert.True(Output.Contains("event MQTTClient N1S1 Status.Connection 0"));
            Assert.Equal("False", Run("MQTTClient IsDeviceConnected"));
        }

        [Fact]
        public void AMessageOnASubTopicRaisesAnEvent()
        {
            Run("MQTTClient ConnectionAdd " + Connection(_broker.Port));
            Run("MQTTClient NodeAdd " + NODE);
            Run("MQTTClient SetIsEnabled 1");

            IMqtt probe = Probe();
            probe.Publish("lamp/state", "1", QoS.AtLeastOnce, false);

            Assert.True(Output.WaitFor("event MQTTClient N1S1 Sensor.DigitalValue 1"));
            probe.Disconnect();
        }

        [Fact]
        public void ControlPublishesOnThePubTopicAndEchoesTheValue()
        {
            Run("MQTTClient ConnectionAdd " + Connection(_broker.Port));
            Run("MQTTClient NodeAdd " + NODE);
            Run("MQTTClient SetIsEnabled 1");
            Lines published = new Lines();
            IMqtt probe = Probe();
            // The handler records each message as "topic payload" in a Lines of its own, so the
            // test can wait for the publication.
            probe.PublishArrived += (sender, e) => { published.WriteLine(e.Topic + " " + e.Payload); return true; };
            probe.Subscribe("lamp/set", QoS.AtLeastOnce);

            // ControlOff must publish "0" on the publish topic, and it must print the DigitalValue
            // event before it answers "1".
            Assert.Equal("1", Run("MQTTClient ControlOff N1S1"));

            Assert.True(published.WaitFor("lamp/set 0"));
            Assert.True(Output.Contains("event MQTTClient N1S1 Sensor.DigitalValue 0"));
            probe.Disconnect();
        }

        [Fact]
        public void NodeEventsReachTheHostOnlyWhileEnabled()
        {
            // The driver is built directly, without a host, so only this test's handler counts
            // events.
            MQTTClient client = new MQTTClient();
            int events = 0;
            client.DriverPropertyChangedEvent += data => events++;
            DriverPropertyChangedData value = new DriverPropertyChangedData() { Domain = "MQTTClient", Address = "N1S1", Property = "Sensor.DigitalValue", Value = "1" };

            // While the driver is disabled, MessageReceived must not raise the event.
            client.MessageReceived(value);
            Assert.Equal(0, events);

            client.SetIsEnabled("1");
            client.MessageReceived(value);
            Assert.Equal(1, events);
            // The driver is disabled again so that nothing keeps running after the test.
            client.SetIsEnabled("0");
        }

        [Fact]
        public void ABrokerThatCannotBeReachedIsLoggedAndAnEditedConnectionIsUsedOnReconnect()
        {
            // The stub logger writes to Console.Error. The log is captured in a synchronized
            // StringWriter because connection threads may write to it, and the original writer is
            // restored in finally.
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(TextWriter.Synchronized(log));
            try
            {
                // The first connection points at a free port where nothing listens; the second
                // points at the test broker.
                Run("MQTTClient ConnectionAdd " + Connection(Broker.FreePort()));
                Run("MQTTClient ConnectionAdd " + Connection(_broker.Port));
                Run("MQTTClient NodeAdd " + NODE);
                // The second node is tied to connection 2, so it gets the address N2S1.
                Run("MQTTClient NodeAdd " + NODE.Replace("\"ConnectionId\":1", "\"ConnectionId\":2"));

                // Enabling answers "1" even though one broker cannot be reached. The warning is
                // checked without waiting, so it must be logged before SetIsEnabled returns.
                Assert.Equal("1", Run("MQTTClient SetIsEnabled 1"));
                Assert.Contains("WARNING MQTTClient", log.ToString());
                Assert.False(Output.Contains("event MQTTClient N1S1 Status.Connection 1"));
                Assert.True(Output.WaitFor("event MQTTClient N2S1 Status.Connection 1"));
                // With one of the two connections down, IsDeviceConnected answers False; it
                // answers True once both are up.
                Assert.Equal("False", Run("MQTTClient IsDeviceConnected"));

                // Only the connection is edited, with no second SetIsEnabled. The driver is
                // expected to reconnect connection 1 using the new port.
                Run("MQTTClient ConnectionEdit {\"Id\":1,\"Hostname\":\"127.0.0.1\",\"Port\":" + _broker.Port + "}");
                Assert.True(Output.WaitFor("event MQTTClient N1S1 Status.Connection 1"));
                Assert.Equal("True", Run("MQTTClient IsDeviceConnected"));
            }
            finally
            {
                Console.SetError(error);
            }
        }
    }
}

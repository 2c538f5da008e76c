/*
 * Each test drives the example host through Run command lines and checks two things: the answer
 * string, and the "event …" lines the host prints into Output. It also inspects the shared Modules
 * registry. Restart is what proves persistence, because it clears the registry and builds a new
 * host, so anything still present afterwards was loaded from the config folder. Several tests set
 * DeviceType directly on a registry module before a control command, which chooses the property
 * the driver reports.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using GenericDriver;
using Xunit;

namespace DriverTests
{
    public class GenericDriverTests : HostTest
    {
        [Fact]
        public void ModulesAreSavedAndLoadedSortedByDomainAndAddress()
        {
            // The nodes are added first and the GPIO pin last. The expected list after restart
            // puts RPiGPIO first, then N1S0 and N2S0. So the loaded modules must come back sorted
            // by domain and then by address, not in the order they were added.
            Run("Virtual AddNode");
            Run("Virtual AddNode");
            Run("RPiGPIO SetPinProperty Pin_P1_11 Enabled 1");

            Restart();

            Assert.True(File.Exists(Path.Combine(ConfigDirectory, "modules.xml")));
            Assert.Equal(new[] { "RPiGPIO Pin_P1_11", "Virtual N1S0", "Virtual N2S0" },
                Modules.Instance.ModuleList.Select(m => m.Domain + " " + m.Address));
        }

        [Fact]
        public void ControlCommandsSendTheMappedPropertyAndUnknownAddressesAnswerEmpty()
        {
            // AddNode answers with the new address, which on an emptied registry is N1S0, as the
            // event line below expects.
            string address = Run("Virtual AddNode");
            Modules.Instance.Find("Virtual", address).DeviceType = GenericDriver.Module.DeviceTypes.S_DOOR;

            // An S_DOOR module reports ControlOn as Sensor.DoorWindow 1, and the command itself
            // answers "1".
            Assert.Equal("1", Run("Virtual ControlOn " + address));
            Assert.True(Output.Contains("event Virtual N1S0 Sensor.DoorWindow 1"));
            // A level has no meaning for a door. The command answers empty, and Assert.Single
            // checks that no second property was added to the module.
            Assert.Equal("", Run("Virtual ControlLevel " + address + " 50"));
            Assert.Single(Modules.Instance.Find("Virtual", address).Properties);

            // For an address with no module, only ControlOff answers "0". Every other control
            // command answers an empty string.
            Assert.Equal("", Run("Virtual ControlOn N9S0"));
            Assert.Equal("0", Run("Virtual ControlOff N9S0"));
            Assert.Equal("", Run("Virtual ControlLevel N9S0 5"));
            Assert.Equal("", Run("Virtual ControlUp N9S0"));
            Assert.Equal("", Run("Virtual ControlBattery N9S0 80"));
        }

        /// <summary>
        /// Each row gives a device type, a command and the expected property with its value. A
        /// command without a space gets " N1S0" appended; for example, "ControlUp" becomes "Virtual
        /// ControlUp N1S0" and must raise Sensor.Up 1. Commands that already contain a space carry
        /// their own address and value.
        /// </summary>
        [Theory]
        [InlineData("S_GENERIC", "ControlOff", "Sensor.DigitalValue 0")]
        [InlineData("S_LEAK", "ControlOn", "Sensor.Leak 1")]
        [InlineData("S_MOTION", "ControlOff", "Sensor.Motion 0")]
        [InlineData("S_ANALOG_OUTPUT", "ControlLevel N1S0 3.3", "Sensor.AnalogValue 3.3")]
        [InlineData("S_TEMP", "ControlLevel N1S0 21.5", "Sensor.Temperature 21.5")]
        [InlineData("S_HUM_AO", "ControlLevel N1S0 40", "Sensor.Humidity 40")]
        [InlineData("S_DIMMER", "ControlLevel N1S0 70", "Sensor.DimmerLevel 70")]
        [InlineData("S_COVER", "ControlLevel N1S0 100", "Sensor.CoverLevel 100")]
        [InlineData("S_GENERIC", "ControlBattery N1S0 80", "Status.Battery 80")]
        [InlineData("S_GENERIC", "ControlUp", "Sensor.Up 1")]
        [InlineData("S_GENERIC", "ControlDown", "Sensor.Down 1")]
        [InlineData("S_GENERIC", "ControlStop", "Sensor.Stop 1")]
        public void EachDeviceTypeMapsToItsProperty(string deviceType, string command, string propertyAndValue)
        {
            Run("Virtual AddNode");
            Modules.Instance.Find("Virtual", "N1S0").DeviceType = (GenericDriver.Module.DeviceTypes)System.Enum.Parse(typeof(GenericDriver.Module.DeviceTypes), deviceType);

            Assert.Equal("1", Run("Virtual " + (command.Contains(" ") ? command : command + " N1S0")));
            Assert.True(Output.Contains("event Virtual N1S0 " + propertyAndValue));
        }

        [Fact]
        public void TheHostStoresEachEventValueOnTheModule()
        {
            Run("Virtual AddNode");
            Modules.Instance.Find("Virtual", "N1S0").DeviceType = GenericDriver.Module.DeviceTypes.S_DIMMER;

            // The second level is written with a comma. The assertions expect four things: Value
            // keeps the text as given, LastValue holds the previous "40", IsChanged is true, and
            // DecimalValue reads the value as 12.5.
            Run("Virtual ControlLevel N1S0 40");
            Run("Virtual ControlLevel N1S0 12,5");

            ModuleParameter level = Modules.Instance.Find("Virtual", "N1S0").FindProperty(ModuleParameter.SENSOR_DIMMER_LEVEL);
            Assert.Equal("12,5", level.Value);
            Assert.Equal("40", level.LastValue);
            Assert.True(level.IsChanged);
            Assert.Equal(12.5, level.DecimalValue);
        }

        [Fact]
        public void ModuleParameterKeepsTheLastDifferentValue()
        {
            // A new parameter's LastValue is "", not null.
            ModuleParameter parameter = new ModuleParameter();

            parameter.Value = "1";
            Assert.Equal("", parameter.LastValue);
            // Setting the same "0" twice leaves LastValue at "1". So LastValue changes only when
            // the new value differs from the current one.
            parameter.Value = "0";
            parameter.Value = "0";
            Assert.Equal("1", parameter.LastValue);

            parameter.Value = "-2.5";
            Assert.Equal(-2.5, parameter.DecimalValue);
            // Text that is not a number gives a DecimalValue of 0.
            parameter.Value = "open";
            Assert.Equal(0, parameter.DecimalValue);

            // LastValue is now "-2.5". Under de-DE, "," is the decimal separator and "." is a
            // group separator, so expecting -2.5 requires parsing that does not follow the current
            // culture. The finally block restores the culture so later tests are not affected.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(-2.5, parameter.LastDecimalValue);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TheTestDriverAnswersAsAnEnabledConnectedDriver()
        {
            // The test driver answers with fixed values. SetIsEnabled 0 still answers "1", and the
            // driver stays enabled.
            Assert.Equal("1", Run("TestDriver SetIsEnabled 0"));
            Assert.Equal("1", Run("TestDriver GetIsEnabled"));
            Assert.Equal("True", Run("TestDriver IsDeviceConnected"));
            Assert.Equal("1", Run("TestDriver ControlOn N1S0"));
            Assert.Equal("1", Run("TestDriver GetDebugMode"));
        }

        [Fact]
        public void DebugModeIsSavedAndRestoredByEveryDriver()
        {
            // SetDebugMode answers with the value it was given.
            Assert.Equal("0", Run("MQTTClient SetDebugMode 0"));
            Assert.Equal("1", Run("Virtual SetDebugMode 1"));
            Assert.Equal("1", Run("RPiGPIO SetDebugMode 1"));

            // After the restart each driver returns its own stored mode, so the setting is
            // persisted separately for each driver.
            Restart();

            Assert.Equal("0", Run("MQTTClient GetDebugMode"));
            Assert.Equal("1", Run("Virtual GetDebugMode"));
            Assert.Equal("1", Run("RPiGPIO GetDebugMode"));
        }
    }
}

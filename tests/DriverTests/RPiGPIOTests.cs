using System.IO;
using System.Runtime.InteropServices;
using GenericDriver;
using Xunit;

namespace DriverTests
{
    // Runs on the libbcm2835 stand-in, each test with pin files in a folder of its own.
    public class RPiGPIOTests : HostTest
    {
        private readonly string _pins;

        /// <summary>
        /// On Unix, Environment.SetEnvironmentVariable changes only .NET's own copy of the
        /// environment, which native code calling getenv does not see. That is why the variable is
        /// set through libc.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public RPiGPIOTests()
        {
            _pins = TempDirectory();
            // Overwrite 1 replaces the folder left by the previous test. The base constructor has
            // already built the host by the time this runs.
            setenv("BCM2835_DIR", _pins, 1);
        }

        /// <summary>
        /// The level file is written in one step, so a reader never sees it empty or half-written.
        /// </summary>
        private void SetLevel(int gpio, string level)
        {
            WriteAtOnce(Path.Combine(_pins, gpio.ToString()), level);
        }

        private string Level(int gpio)
        {
            string path = Path.Combine(_pins, gpio.ToString());
            // A pin file that was never written counts as no level at all, an empty string, rather
            // than "0".
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        [Fact]
        public void PinSetupIsSavedAndGivesEachEnabledPinAModule()
        {
            // SetRevision answers the revision it was given.
            Assert.Equal("1", Run("RPiGPIO SetRevision 1"));
            Assert.Equal("1", Run("RPiGPIO SetPinProperty Pin_P1_11 Enabled 1"));
            Assert.Equal(GenericDriver.Module.DeviceTypes.S_DIGITAL_INPUT, Modules.Instance.Find("RPiGPIO", "Pin_P1_11").DeviceType);
            // Enabling a pin creates its module as a digital input, and GPIOResistor answers the
            // value that was set.
            Assert.Equal("2", Run("RPiGPIO SetPinProperty Pin_P1_11 GPIOResistor 2"));
            Run("RPiGPIO SetPinProperty Pin_P1_12 IsOutput 1");
            Run("RPiGPIO SetPinProperty Pin_P1_12 Enabled 1");
            Assert.Equal(GenericDriver.Module.DeviceTypes.S_DIGITAL_OUTPUT, Modules.Instance.Find("RPiGPIO", "Pin_P1_12").DeviceType);
            // Switching an enabled pin back to input changes the module's type. Assert.Single
            // below checks that no property of the output type is left behind.
            Run("RPiGPIO SetPinProperty Pin_P1_12 IsOutput 0");
            Assert.Equal(GenericDriver.Module.DeviceTypes.S_DIGITAL_INPUT, Modules.Instance.Find("RPiGPIO", "Pin_P1_12").DeviceType);
            Assert.Single(Modules.Instance.Find("RPiGPIO", "Pin_P1_12").Properties);
            Run("RPiGPIO SetPinProperty Pin_P1_12 IsOutput 1");

            // Disabling a pin answers "0" and removes its module.
            Assert.Equal("0", Run("RPiGPIO SetPinProperty Pin_P1_12 Enabled 0"));
            Assert.Null(Modules.Instance.Find("RPiGPIO", "Pin_P1_12"));

            // After the restart, the revision and every pin setting come back from disk.
            Restart();

            Assert.Equal("1", Run("RPiGPIO GetRevision"));
            Assert.Equal("1", Run("RPiGPIO GetPinProperty Pin_P1_11 Enabled"));
            Assert.Equal("2", Run("RPiGPIO GetPinProperty Pin_P1_11 GPIOResistor"));
            Assert.Equal("1", Run("RPiGPIO GetPinProperty Pin_P1_12 IsOutput"));
            // A pin name that does not exist answers an empty string.
            Assert.Equal("", Run("RPiGPIO GetPinProperty Pin_P9_99 Enabled"));
        }

        [Fact]
        public void EnabledInputsAreReadOnceThenOnEachChange()
        {
            Run("RPiGPIO SetPinProperty Pin_P1_11 Enabled 1");
            // The level is set before enabling, so the event for 1 shows the driver reads each
            // enabled input once when it is enabled, and then again on every change.
            SetLevel(17, "1");

            // SetIsEnabled answers the new state.
            Assert.Equal("1", Run("RPiGPIO SetIsEnabled 1"));
            Assert.True(Output.WaitFor("event RPiGPIO Pin_P1_11 Sensor.DigitalValue 1"));
            SetLevel(17, "0");
            Assert.True(Output.WaitFor("event RPiGPIO Pin_P1_11 Sensor.DigitalValue 0"));

            // SetIsEnabled answers the new state.
            Assert.Equal("0", Run("RPiGPIO SetIsEnabled 0"));
            Assert.Equal("0", Run("RPiGPIO GetIsEnabled"));
            // Output is cleared so that the earlier event for level 1 cannot satisfy the check
            // below. The 300 ms wait is expected to end without any event, because a disabled
            // driver does not watch the pins.
            Output.Clear();
            SetLevel(17, "1");
            Assert.False(Output.WaitFor("event RPiGPIO Pin_P1_11 Sensor.DigitalValue 1", 300));
        }

        [Fact]
        public void OutputsAreWrittenAndRestoredOnEnabling()
        {
            Run("RPiGPIO SetPinProperty Pin_P1_12 IsOutput 1");
            Run("RPiGPIO SetPinProperty Pin_P1_12 Enabled 1");
            Run("RPiGPIO SetIsEnabled 1");

            // ControlOn writes 1 to the GPIO 18 file for Pin_P1_12 and echoes the event before
            // answering.
            Assert.Equal("1", Run("RPiGPIO ControlOn Pin_P1_12"));
            Assert.Equal("1", Level(18));
            Assert.True(Output.Contains("event RPiGPIO Pin_P1_12 Sensor.DigitalValue 1"));
            // Pin_P1_13 was never set up, so the command answers "0".
            Assert.Equal("0", Run("RPiGPIO ControlOn Pin_P1_13"));

            // While the driver is disabled the file is forced to 0. Re-enabling must write the
            // last output value, 1, back to the pin.
            Run("RPiGPIO SetIsEnabled 0");
            SetLevel(18, "0");
            Run("RPiGPIO SetIsEnabled 1");
            Assert.Equal("1", Level(18));
        }

        [Fact]
        public void ConnectorPinsMapToTheGPIOOfTheRevision()
        {
            // No revision is set, so the first ControlOn uses the default. The expected file maps
            // Pin_P1_03 to GPIO 2 under that default.
            Run("RPiGPIO SetPinProperty Pin_P1_03 IsOutput 1");
            Run("RPiGPIO SetPinProperty Pin_P1_03 Enabled 1");
            Run("RPiGPIO SetPinProperty Pin_P5_03 Enabled 1");
            Run("RPiGPIO SetIsEnabled 1");

            Run("RPiGPIO ControlOn Pin_P1_03");
            Assert.Equal("1", Level(2));

            // After the switch to revision 0, the same pin drives GPIO 0, and the P5 pin is
            // expected to read as disabled.
            Run("RPiGPIO SetRevision 0");
            Run("RPiGPIO ControlOn Pin_P1_03");
            Assert.Equal("1", Level(0));
            Assert.Equal("0", Run("RPiGPIO GetPinProperty Pin_P5_03 Enabled"));
        }

        [Theory]
        [InlineData("S_DOOR", "Sensor.DoorWindow")]
        [InlineData("S_LEAK", "Sensor.Leak")]
        [InlineData("S_MOTION", "Sensor.Motion")]
        public void InputsRaiseThePropertyOfTheirDeviceType(string deviceType, string property)
        {
            Run("RPiGPIO SetPinProperty Pin_P1_11 Enabled 1");
            GenericDriver.Module module = Modules.Instance.Find("RPiGPIO", "Pin_P1_11");
            // The device type is changed before enabling, so the first read already reports under
            // that type's property.
            module.DeviceType = (GenericDriver.Module.DeviceTypes)System.Enum.Parse(typeof(GenericDriver.Module.DeviceTypes), deviceType);
            Run("RPiGPIO SetIsEnabled 1");
            // No file for GPIO 17 exists yet, and the first event expects level 0.
            Assert.True(Output.WaitFor("event RPiGPIO Pin_P1_11 " + property + " 0"));

            SetLevel(17, "1");

            Assert.True(Output.WaitFor("event RPiGPIO Pin_P1_11 " + property + " 1"));
            // Besides the property of its device type, the module must keep exactly one
            // Sensor.DigitalValue property.
            Assert.Single(module.Properties, p => p.Name == "Sensor.DigitalValue");
        }
    }
}

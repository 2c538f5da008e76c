/*
 * Tests the Virtual driver by sending text commands through Run and checking each reply, the
 * modules.xml file under ConfigDirectory, and the event line written to Output.
 */
using System.IO;
using Xunit;

namespace DriverTests
{
    public class VirtualTests : HostTest
    {
        [Fact]
        public void AddNodeTakesAFreeNumberAndRemoveModuleAnswersWhetherItRemoved()
        {
            Assert.Equal("N1S0", Run("Virtual AddNode"));
            Assert.Equal("N2S0", Run("Virtual AddNode"));
            Assert.Contains("N2S0", File.ReadAllText(Path.Combine(ConfigDirectory, "modules.xml")));

            // RemoveModule replies 1 when it removed the node, and 0 when the same name is already
            // gone.
            Assert.Equal("1", Run("Virtual RemoveModule N1S0"));
            Assert.Equal("0", Run("Virtual RemoveModule N1S0"));
            Assert.DoesNotContain("N1S0", File.ReadAllText(Path.Combine(ConfigDirectory, "modules.xml")));
            // With N2S0 still present, AddNode hands back the freed N1S0 instead of N3S0.
            Assert.Equal("N1S0", Run("Virtual AddNode"));
        }

        [Fact]
        public void ControlRaisesTheEventAndTheDriverKeepsItsState()
        {
            Assert.Equal("1", Run("Virtual SetIsEnabled 1"));
            Assert.Equal("1", Run("Virtual GetIsEnabled"));
            Run("Virtual AddNode");

            Assert.Equal("1", Run("Virtual ControlOn N1S0"));
            Assert.True(Output.Contains("event Virtual N1S0 Sensor.DigitalValue 1"));

            Assert.Equal("0", Run("Virtual SetIsEnabled 0"));
            Assert.Equal("0", Run("Virtual GetIsEnabled"));
        }
    }
}

/*
 * Implements DriverInterface with fixed answers and no device I/O: enable, debug and on/off calls
 * return "1", Send and SaveConfig report true, and LoadConfig does nothing.
 */
using GenericDriver;
using System;

namespace TestDriver
{
    public class TestDriver : DriverInterface
    {
        /// <summary>
        /// Set false in the constructor and never changed, so IsConnected stays false while
        /// IsDeviceConnected returns true.
        /// </summary>
        private bool _connected;

        public TestDriver()
        {
            _connected = false;
        }

        /// <summary>
        /// Never raised here, so subscribers get no property-change notifications.
        /// </summary>
        public event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;

        public string Domain => "TestDriver";

        public bool IsConnected => _connected;

        public string GetIsEnabled()
        {
            return "1";
        }

        public string SetIsEnabled(string value)
        {
            return "1";
        }

        public bool IsDeviceConnected()
        {
            return true;
        }

        public bool SaveConfig()
        {
            return true;
        }

        public string GetDebugMode()
        {
            return "1";
        }

        public string SetDebugMode(string mode)
        {
            return "1";
        }

        public void LoadConfig()
        {
        }

        public bool Send(DriverPropertyChangedData sendVal)
        {
            return true;
        }

        public string ControlOn(string address)
        {
            return "1";
        }

        public string ControlOff(string address)
        {
            return "1";
        }

        /// <summary>
        /// Returns an empty string, unlike ControlOn and ControlOff, which return "1".
        /// </summary>
        public string ControlLevel(string address, string value)
        {
            return "";
        }
    }
}

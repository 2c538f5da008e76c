/*
 * Contract a driver exposes to the host: its domain, a change event carrying
 * DriverPropertyChangedData, string-valued debug and enable settings, config save and load, and
 * on, off and level control.
 */
using System;

namespace GenericDriver
{
    public interface DriverInterface
    {
        string Domain {get;}
        event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;

        string GetDebugMode();
        string SetDebugMode(string mode);

        string GetIsEnabled();
        string SetIsEnabled(string value);
        bool IsDeviceConnected();
        bool SaveConfig();
        void LoadConfig();

        string ControlOn(string address);
        string ControlOff(string address);

        string ControlLevel(string address, string value);
    }
}

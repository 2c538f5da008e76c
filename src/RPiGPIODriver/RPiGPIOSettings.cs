 /*
  * Serializable settings with a debug flag, the board revision and the configured pins; GPIOPins
  * starts null.
  */
 using System;
using System.Collections.Generic;
 namespace RPiGPIODriver
{
 
    [Serializable]
    public class RPiGPIOSettings
    {
        public bool DebugMode { get; set; }
        public GPIOInterface.RPiVersion RPiVersion { get; set; }
        public List<GpioPin> GPIOPins { get; set; }
    }
 
}

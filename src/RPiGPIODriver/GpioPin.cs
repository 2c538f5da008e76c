 /*
  * Holds one pin's configuration; a new instance starts disabled, as an input, with no pull
  * resistor, while ConnectorPin and GPIOPin stay unset.
  */
 namespace RPiGPIODriver
{
    public class GpioPin
    {
        #region Constructors

        public GpioPin()
        {
            Enabled = false;
            IsOutput = false;
            GPIOResistor = GPIOInterface.GPIOResistor.OFF;
        }

        #endregion Constructors

        #region Properties
        public bool Enabled { get; set; }
        public string ConnectorPin { get; set; }
        public bool IsOutput { get; set; }
        public GPIOInterface.GPIOResistor GPIOResistor { get; set; }
        public uint GPIOPin { get; set; }

        #endregion Properties
    }
}

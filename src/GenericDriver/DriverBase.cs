/*
 * Base driver that turns control requests into queued property changes. Each Control method looks
 * up the module in the shared Modules registry by this driver's Domain and the given address,
 * picks a property name, and hands a DriverPropertyChangedData to addToSendQueue. That method does
 * nothing here and is meant to be overridden. The returned string tells whether a module matched.
 */
namespace GenericDriver
{
    public class DriverBase
    {
        /// <summary>
        /// Every lookup below compares against this value, so an override decides which modules a
        /// driver can control; without one, only modules stored under Unkonown match.
        /// </summary>
        public virtual string Domain
        {
            get { return Domains.UNKONOWN; }
        }

        /// <summary>
        /// Empty in the base class, so without an override every Control call still finds its
        /// module and returns "1" yet sends nothing.
        /// </summary>
        public virtual void addToSendQueue(DriverPropertyChangedData sendVal)
        { }

        /// <summary>
        /// Returns "1" when a module with this domain and address exists and "" otherwise; the
        /// value sent is "1" whatever the device type.
        /// </summary>
        public virtual string ControlOn(string address)
        {
            string res = "";

            Module mod = Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);
            if (mod != null)
            {
                setDigitalValue(mod, address, "1");
                    
                res = "1";
            }

            return res;
        }

        /// <summary>
        /// Sends "0" through the same type mapping as ControlOn; a matched module returns "1" and
        /// an unmatched one returns "0", not the empty string the other Control methods return.
        /// </summary>
        public virtual string ControlOff(string address)
        {
            string res = "0";

            Module mod = Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);
            if (mod != null)
            {
                setDigitalValue(mod, address, "0");

                res = "1";
            }

            return res;
        }

        /// <summary>
        /// Chooses the property by device type: door, leak and motion modules get their own sensor
        /// property, and every other type, including S_DIGITAL_OUTPUT, gets the generic digital
        /// value. Example: an S_LEAK module at "3" given "1" queues Sensor.Leak = 1.
        /// </summary>
        private void setDigitalValue(Module m, string address, string value)
        {
            switch (m.DeviceType)
            {
                case Module.DeviceTypes.S_DOOR:
                    addToSendQueueInternal(address, ModuleParameter.SENSOR_DOORWINDOW, value);
                    break;
                case Module.DeviceTypes.S_LEAK:
                    addToSendQueueInternal(address, ModuleParameter.SENSOR_LEAK, value);
                    break;
                case Module.DeviceTypes.S_MOTION:
                    addToSendQueueInternal(address, ModuleParameter.SENSOR_MOTION, value);
                    break;
                default:
                    addToSendQueueInternal(address, ModuleParameter.SENSOR_DIGTAL_VALUE, value);
                    break;
            }
        }

        /// <summary>
        /// Up, Down and Stop send "1" on their own property without checking device type, so any
        /// matched module accepts them.
        /// </summary>
        public virtual string ControlUp(string address)
        {
            string res = "";

            Module mod = Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);
            if (mod != null)
            {
                addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.SENSOR_UP, Value = "1" });

                res = "1";
            }

            return res;
        }

        public virtual string ControlDown(string address)
        {
            string res = "";

            Module mod = Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);
            if (mod != null)
            {
                addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.SENSOR_DOWN, Value = "1" });

                res = "1";
            }

            return res;
        }

        public virtual string ControlStop(string address)
        {
            string res = "";

            Module mod = Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);
            if (mod != null)
            {
                addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.SENSOR_STOP, Value = "1" });

                res = "1";
            }

            return res;
        }

        /// <summary>
        /// Fills in this driver's Domain so callers pass only address, property and value.
        /// </summary>
        void addToSendQueueInternal(string address, string property, string value)
        {
            addToSendQueue(new DriverPropertyChangedData() 
                {   Domain = Domain, 
                    Address = address, 
                    Property = property, 
                    Value = value }
            );
        }

        /// <summary>
        /// Only analog, temperature, humidity, dimmer and cover modules are handled, and the value
        /// is passed on unparsed. Example: an S_DIMMER module given "40" queues Sensor.DimmerLevel
        /// = 40 and returns "1", while an S_MOTION module returns "" and sends nothing.
        /// </summary>
        public virtual string ControlLevel(string address, string value)
        {
            string res = string.Empty;
            Module mod = Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);
            if (mod != null)
            {
                if (mod.DeviceType == Module.DeviceTypes.S_ANALOG_OUTPUT || mod.DeviceType == Module.DeviceTypes.S_ANALOG_INPUT)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.SENSOR_ANALOG_VALUE, Value = value });
                    res = "1";
                }
                else if (mod.DeviceType == Module.DeviceTypes.S_TEMP_AO || mod.DeviceType == Module.DeviceTypes.S_TEMP)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.SENSOR_TEMPERATURE, Value = value });
                    res = "1";
                }
                else if (mod.DeviceType == Module.DeviceTypes.S_HUM_AO || mod.DeviceType == Module.DeviceTypes.S_HUM)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.SENSOR_HUMIDITY, Value = value });
                    res = "1";
                }
                else if (mod.DeviceType == Module.DeviceTypes.S_DIMMER)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.SENSOR_DIMMER_LEVEL, Value = value });
                    res = "1";
                }
                else if (mod.DeviceType == Module.DeviceTypes.S_COVER)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.SENSOR_COVER_LEVEL, Value = value });
                    res = "1";
                }
            }

            return res;
        }

        /// <summary>
        /// Queues Status.Battery for any matched module regardless of its type.
        /// </summary>
        public virtual string ControlBattery(string address, string value)
        {
            string res = string.Empty;
            Module mod = Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);
            if (mod != null)
            {
                addToSendQueue(new DriverPropertyChangedData() { Domain = Domain, Address = address, Property = ModuleParameter.STATUS_BATTERY, Value = value });
                res = "1";
            }

            return res;
        }
    }
}

/*
 * Describes one device: the domain and address that identify it, a type from DeviceTypes, and a
 * list of named ModuleParameter values. Drivers choose which property to write from DeviceType.
 * FindProperty returns the first property whose name matches exactly, or null when none does.
 */
namespace GenericDriver
{
    [System.Serializable]
    public class Module
    {
        /// <summary>
        /// Values count up from S_GENERIC = 0 in declaration order, so inserting a member mid-list
        /// renumbers every member after it.
        /// </summary>
        public enum DeviceTypes
        {
            S_GENERIC = 0,
            S_DIGITAL_INPUT,
            S_DIGITAL_OUTPUT,
            S_DOOR,
            S_ANALOG_INPUT, //4
            S_TEMP,
            S_HUM,
            S_LEAK,						
            S_BARO, //8
            S_ANALOG_OUTPUT,
            S_DIMMER,
            S_TEMP_AO,
            S_HUM_AO, //12
			S_LIGHT_LEVEL,
            S_DISTANCE,
            S_DUST,
            S_POWER, //16
            S_WATER, 
            S_UV, 
            S_MOTION, 
            S_COVER
        }

        public string Domain { get; set; }	//Driver defined
        public string Address { get; set; }	//module address, defined by driver
        public string Description { get; set; }
        public DeviceTypes DeviceType { get; set; }
        public  System.Collections.Generic.List<ModuleParameter> Properties { get; set; }

        public Module() 
        {
            Domain = string.Empty;
            Address = string.Empty;
            Description = string.Empty;
            DeviceType = DeviceTypes.S_GENERIC;
            Properties = new System.Collections.Generic.List<ModuleParameter>();
        }

        public ModuleParameter FindProperty(string property)
        {
            return  Properties.Find(p2 => p2.Name == property);
        }
    }
}

/*
 * One named property of a module, holding its value as a string together with the previous value
 * and the times of both updates. Writing Value moves the old value into LastValue only when the
 * old one was non-empty and differs, and that drives IsChanged. DecimalValue and LastDecimalValue
 * parse those strings to numbers. Measurments and LastDbWrite are marked NonSerialized, which
 * excludes them from binary serialization.
 */
using System;

namespace GenericDriver
{
    [Serializable]
    public class ModuleParameter
    {
        /// <summary>
        /// Property names are fixed strings that drivers and modules match exactly.
        /// </summary>
        public const string SENSOR_DIGTAL_VALUE = "Sensor.DigitalValue"; // Generic 0 or 1
        public const string SENSOR_DOORWINDOW = "Sensor.DoorWindow";  // 0 - Opened, 1 - Closed
        public const string SENSOR_LEAK = "Sensor.Leak"; // 0 - Leak not detected, 1 - Leak detected
        public const string SENSOR_MOTION = "Sensor.Motion"; // 0 - Movement not detected, 1 - Movement detected
        public const string SENSOR_STOP = "Sensor.Stop"; // 1 -Stop
        public const string SENSOR_UP = "Sensor.Up"; // 1 -Up
        public const string SENSOR_DOWN = "Sensor.Down"; // 1 -Down
        public const string SENSOR_ANALOG_VALUE = "Sensor.AnalogValue";
        public const string SENSOR_HUMIDITY = "Sensor.Humidity";  //Humidity in %
        public const string SENSOR_TEMPERATURE = "Sensor.Temperature"; //Temperature in C
        public const string SENSOR_PRESSURE = "Sensor.Pressure"; // Pressure in Pascal
        public const string SENSOR_LIGHT_LEVEL = "Sensor.LightLevel";//LightLevel 0 - 100%
        public const string SENSOR_DISTANCE = "Sensor.Distance";
        public const string SENSOR_DUST_LEVEL = "Sensor.DustLevel"; //0 - 100%
        public const string SENSOR_POWER = "Sensor.Power"; //in Watts
        public const string SENSOR_POWER_PER_TIME = "Sensor.PowerPerTime"; //in Watts/hour
        public const string SENSOR_WATER_FLOW = "Sensor.WaterFlow";
        public const string SENSOR_WATER_VOLUME = "Sensor.WaterVolume";
        public const string SENSOR_UV_INDEX = "Sensor.UVIndex";
        public const string SENSOR_DIMMER_LEVEL = "Sensor.DimmerLevel";  //0 -100%
        
        public const string SENSOR_COVER_LEVEL = "Sensor.CoverLevel";  //0 - close, 100 -open   

        // Common Status 
        public const string STATUS_BATTERY = "Status.Battery";
        public const string STATUS_CONNECTION = "Status.Connection";

       
        public const string SENSOR_FORECAST = "Sensor.Forecast";

        //Device settings
        public const string SETTINGS_MIN_VALUE = "Settings.MinValue";
        public const string SETTINGS_MAX_VALUE = "Settings.MaxValue";
        public const string SETTINGS_VALUE_STEP = "Settings.ValueStep";
        public const string SETTINGS_ICON = "Settings.Icon";
        public const string SETTINGS_ICON1 = "Settings.Icon1";

        private string parameterValue;

		/// <summary>
		/// Created in the constructor so callers can add to it without a null check.
		/// </summary>
		[NonSerialized]
		public LockedList<string> Measurments;
		[NonSerialized]
		public DateTime LastDbWrite;
		
        public string Name { get; set; }
        /// <summary>
        /// Every write refreshes UpdateTime, even when the value is unchanged. Example: writing "5"
        /// then "7" leaves LastValue "5" and LastUpdateTime at the time of the first write, while a
        /// write from "" keeps LastValue as it was.
        /// </summary>
        public string Value {
            get { return parameterValue; }
            set 
            {
                if (!string.IsNullOrEmpty(parameterValue) && parameterValue != value) 
                { 
                    LastValue =  parameterValue;
                    LastUpdateTime = UpdateTime;
                }
                UpdateTime = DateTime.UtcNow;
                parameterValue = value; 
            }
        }
        public string LastValue { get; set; }
        public string Description { get; set; }
        public DateTime UpdateTime { get; set; }
        public DateTime LastUpdateTime {get; set; }
        public bool UIUpdate { get; set; }
        public bool DisableUINotification { get; set; }
        public bool LogToDatabase { get; set; }
        public bool ChartSteps { get; set; }
        public string Unit { get; set; }
        public UInt32 AvreageInterval { get; set; }  //in seconds

        public ModuleParameter()
        {
            this.Name = string.Empty;
            // Goes through the setter, so UpdateTime is set here too; parameterValue starts null,
            // so no history is recorded.
            this.Value = string.Empty;
            this.LastValue = string.Empty;
            this.Description = string.Empty;
            this.Unit = string.Empty;
            // Both times start at construction, so LastUpdateTime equals UpdateTime until the
            // first differing write.
            this.UpdateTime = DateTime.UtcNow;
            this.LastUpdateTime = DateTime.UtcNow;
            this.UIUpdate = true;
            this.LogToDatabase = false;
            this.ChartSteps = false;
            this.DisableUINotification = false;
            this.AvreageInterval = 0; // when diff 0 lot of archive records are added
            this.Measurments = new LockedList<string>();
            LastDbWrite = DateTime.UtcNow;
        }

        /// <summary>
        /// Compares against LastValue, which moves only on a differing write, so after "5" then "7"
        /// this stays true even if "7" is written again.
        /// </summary>
        public bool IsChanged
        {
            get { return Value != LastValue; }
        }

        public double DecimalValue
        {
            get
            {
                return parseDecimal(Value);
            }
        }
        
        public double LastDecimalValue
        {
            get
            {
                return parseDecimal(LastValue);
            }
        }

        /// <summary>
        /// Commas become dots before an invariant-culture parse that allows only a sign and a
        /// decimal point. Example: "-3,5" gives -3.5; "1,234.5" becomes "1.234.5" and "1e3" has an
        /// exponent, so both fail and give 0, as null does.
        /// </summary>
        private static double parseDecimal(string value)
        {
            double tmp = 0;
            if (value != null && !double.TryParse(value.Replace(",", "."), System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
                                                        System.Globalization.CultureInfo.InvariantCulture, out tmp) )
            {
                tmp = 0.0;
            }

            return tmp;
        }
    }
}

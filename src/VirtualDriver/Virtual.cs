using System;
using System.Collections.Generic;
using GenericDriver;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using SystemLogger;

namespace VirtualDriver
{
    /*
    * Pseudo DriverClass for simulating components (Virtual devices).
    */
    public class Virtual : DriverBase, DriverInterface
    {
        // File used to store the current Settings
        private const string VIRTUAL_CONFIG_FILE = "VirtualConfig.xml";
        // directory used to store config settings
        private const string CONFIG = "config";
        // Flag which indicates whether the driver is enabled
        private bool _isRunning;

        private VirtualSettings _settings;

        // Event used to send a value to a virtual channel
        public event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;

        /*
        * Domain of the channels handled by this driver
        */
        public override string Domain
        {
            get { return Domains.VIRTUAL; }
        }

        /*
         * Constructor
         */
        public Virtual()
        {
            _settings = new VirtualSettings();
        }

        /*
         * Interface method used by DriverHandler to retrieve the current 'enabled' status of a driver
         */
        public string GetIsEnabled()
        {
            if (!_isRunning)
            {
                return "0";
            }

            return "1";
        }


        /*
         * Interface method used by driverHandler to set the current 'enabled' status of a driver
         */
        public string SetIsEnabled(string value)
        {
            try
            {
                // Only the exact string "1" enables the driver; any other value, null included,
                // disables it.
                if (value == "1")
                {
                    _isRunning = true;
                    return "1";
                }
                else
                {
                    _isRunning = false;
                    return "0";
                }
            }
            finally
            {
                // Settings are written on both branches; a failed save is logged inside SaveConfig
                // and does not change the returned value.
                SaveConfig();
            }
        }

        /*
         * Method used to save the current driver settings in the config directory
         */
        public bool SaveConfig()
        {
            var result = false;

            try
            {
                // If the config directory does not exist, XmlWriter.Create throws; the error is
                // logged and false is returned.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, VIRTUAL_CONFIG_FILE);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                var settings = new XmlWriterSettings {Indent = true };
                var serializer = new XmlSerializer(_settings.GetType());
                var writer = XmlWriter.Create(path, settings);
                serializer.Serialize(writer, _settings);
                writer.Close();
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry
                {
                    Domain = Domain,
                    Level = Logger.LogLevel.Error,
                    Description = ex.Message + "\n" + ex.StackTrace
                });
            }

            return result;
        }
        
        /*
         * Method used to load the currently stored driver settings
         */
        public void LoadConfig()
        {
            try
            {
                var serializer = new XmlSerializer(_settings.GetType());
                var reader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, VIRTUAL_CONFIG_FILE));
                
                try
                {
                    // DTD processing is prohibited and no resolver is set, so the file cannot pull
                    // in external entities or other files.
                    var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                    // Unreadable or malformed content is swallowed here and _settings keeps its
                    // current value; a missing file makes the StreamReader throw, which the outer
                    // catch logs.
                    _settings = (VirtualSettings)serializer.Deserialize(xmlReader);
                }
                catch
                { }
                reader.Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry
                {
                    Domain = Domain,
                    Level = Logger.LogLevel.Error,
                    Description = ex.Message + "\n" + ex.StackTrace
                });
            }
        }

        public bool IsDeviceConnected()
        {
            // A virtual device has no hardware link, so it always reports as connected.
            return true;
        }

        /*
         * Interface method used to retrieve the current driver mode
         */
        public string GetDebugMode()
        {
            return _settings.DebugMode ? "1" : "0";
        }
        
        /*
         * Interface method used to set the current driver mode
         */
        public string SetDebugMode(string mode)
        {
            // Any mode other than "1" turns debug mode off.
            _settings.DebugMode = mode == "1";
            SaveConfig();
            
            return _settings.DebugMode ? "1" : "0";
        }

        /*
         * Interface method used to add a new Node to the device, used every time a new channel is created
         */
        public string AddNode()
        {
            string address = "";
            // Picks the lowest free node id from 1 upward, read as the digits between "N" and "S":
            // with N1S0 and N3S0 present, the new address is N2S0. Every Virtual module address
            // must contain an "S" after the id, or Substring throws.
            ushort newNodeId = 1;
            //check whether there already is a channel with the specific address
            while (Modules.Instance.ModuleList.Find(mc => mc.Domain.Equals(Domain) && mc.Address.Substring(1, mc.Address.IndexOf("S") - 1).Equals(newNodeId.ToString())) != null)
            {
                newNodeId++;
            }
            address = "N" + newNodeId.ToString() + "S0";
            Modules.Instance.Add(new Module()
            {
                Domain = Domain,
                DeviceType = Module.DeviceTypes.S_GENERIC,
                Address = address
            });
            // Save the new Module (Channel) configuration
            Modules.Instance.SaveModules();

            return address;
        }

        /*
         * Interface method used to remove a Module (Channel) from the device
         */
        public string RemoveModule(string address)
        {
            var deleteModule = "0";


            var module = Modules.Instance.ModuleList.Find(
                mc =>
                mc.Domain == Domain &&
                mc.Address == address);

            if (module != null)
            {
                // Find gives the first match, so only one module is removed per call.
                Modules.Instance.ModuleList.Remove(module);
                deleteModule = "1";
            }

            // Save the new Module (Channel) configuration
            Modules.Instance.SaveModules();

            return deleteModule;
        }

        /*
         * Interface method used to send a value to a specific channel
         */
        public override void addToSendQueue(DriverPropertyChangedData sendVal)
        {
            // Values for addresses not registered under the Virtual domain are dropped without
            // notice.
            var module = Modules.Instance.ModuleList.Find(
                mc =>
                mc.Domain == Domain &&
                mc.Address == sendVal.Address);
            // Check whether the addressed Module is in the List of created Modules
            if (module != null)
            { 
                // Raise the property changed event for the addressed channel
                DriverPropertyChangedEvent(sendVal);
            }
        }
    }
}

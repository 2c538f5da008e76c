/*
 * Drives Raspberry Pi GPIO pins as home-automation modules. It keeps a per-revision table from
 * header connector names to GPIO numbers, a persisted settings object holding the pin list, and a
 * background thread that polls input pins. SetIsEnabled("1") calls connect, which initializes the
 * GPIO interface, configures each pin and registers or retypes its module in Modules.Instance
 * through initPins, restores stored output values and starts workerThread; disconnect stops that
 * thread and closes the interface. Input changes and output writes both reach the rest of the
 * program through DriverPropertyChangedEvent, using the connector pin name as module address.
 * Settings are saved as XML by SaveConfig and read back by LoadConfig, and the order of the pin
 * list matters because every revision-specific loop selects pins by list index.
 */
using GenericDriver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using SystemLogger;

namespace RPiGPIODriver
{
    /// <summary>
    /// Pin control is exposed through the ControlOn/ControlOff overrides and string-based get/set
    /// methods, where "1" and "0" stand for true and false in both arguments and results.
    /// </summary>
    public class RPiGPIO : DriverBase, DriverInterface
    {
        /// <summary>
        /// Resolved under the CONFIG folder of the application base directory by both SaveConfig
        /// and LoadConfig.
        /// </summary>
        private const string RPIGPIO_CONFIG_FILE = "RPiGPIOConfig.xml";
        private const string CONFIG = "config";
        /// <summary>
        /// Size of the default pin list and of the per-pin state arrays; list indexes 0-16 hold the
        /// P1 pins shared by all revisions, 17-24 the extra BPlus header pins and 25-28 the P5
        /// pins.
        /// </summary>
        private const int MAX_PINS = 29;
        /// <summary>
        /// Set by connect once GPIOInterface.Init succeeds and cleared by disconnect; it keeps the
        /// polling loop alive and is what GetIsEnabled reports.
        /// </summary>
        private bool _isRunning;
        private Thread _workerTask;
        private RPiGPIOSettings _settings;
        private ManualResetEvent _sendWaitHandle;
        /// <summary>
        /// Set by disconnect to wake the worker out of its 50 ms wait at once; as a manual-reset
        /// event it stays signaled until connect resets it.
        /// </summary>
        private ManualResetEvent _stopWaitHandle;
        /// <summary>
        /// Both events sit in one array so the worker's WaitAny returns as soon as either is
        /// signaled or the timeout passes.
        /// </summary>
        private WaitHandle[] _waitHandles;
        /// <summary>
        /// Last level read for each input, indexed like _settings.GPIOPins, so readPin raises an
        /// event only when the level changes.
        /// </summary>
        private bool[] _oldValues = new bool[MAX_PINS];
        /// <summary>
        /// Per-index flag that makes the next readPin report the level even if it equals
        /// _oldValues; connect sets all of them and initPin sets one when a pin becomes an input.
        /// </summary>
        private bool[] _initialeRead = new bool[MAX_PINS];

        /// <summary>
        /// Lookup rows of connector pin to GPIO number per board revision: 17 for Rev1, 21 for Rev2
        /// and 25 for BPlus; updatePinNumbers matches on revision and connector name.
        /// </summary>
        private List<ConnectorPinMap> _connectorPinMap { get; set; }

        public RPiGPIO()
        {
            // Builds the lookup table and a default configuration of Rev2 with 29 pins; a
            // successful LoadConfig replaces _settings as a whole.
            _sendWaitHandle = new ManualResetEvent(false);
            _stopWaitHandle = new ManualResetEvent(false);
            _waitHandles = new WaitHandle[] { _sendWaitHandle, _stopWaitHandle };
            _connectorPinMap = new List<ConnectorPinMap>();
            // On Rev1, P1_03, P1_05 and P1_13 map to GPIO 0, 1 and 21, where Rev2 and BPlus use 2,
            // 3 and 27.
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_03", GPIOPin = 0, GPIOPinName = "GPIO 00" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_05", GPIOPin = 1, GPIOPinName = "GPIO 01" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_07", GPIOPin = 4, GPIOPinName = "GPIO 04" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_08", GPIOPin = 14, GPIOPinName = "GPIO 14" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_10", GPIOPin = 15, GPIOPinName = "GPIO 15" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_11", GPIOPin = 17, GPIOPinName = "GPIO 17" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_12", GPIOPin = 18, GPIOPinName = "GPIO 18" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_13", GPIOPin = 21, GPIOPinName = "GPIO 21" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_15", GPIOPin = 22, GPIOPinName = "GPIO 22" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_16", GPIOPin = 23, GPIOPinName = "GPIO 23" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_18", GPIOPin = 24, GPIOPinName = "GPIO 24" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_19", GPIOPin = 10, GPIOPinName = "GPIO 10" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_21", GPIOPin = 9, GPIOPinName = "GPIO 09" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_22", GPIOPin = 25, GPIOPinName = "GPIO 25" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_23", GPIOPin = 11, GPIOPinName = "GPIO 11" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_24", GPIOPin = 8, GPIOPinName = "GPIO 08" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev1, ConnectorPin = "Pin_P1_26", GPIOPin = 7, GPIOPinName = "GPIO 07" });

            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_03", GPIOPin = 2, GPIOPinName = "GPIO 02" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_05", GPIOPin = 3, GPIOPinName = "GPIO 03" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_07", GPIOPin = 4, GPIOPinName = "GPIO 04" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_08", GPIOPin = 14, GPIOPinName = "GPIO 14" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_10", GPIOPin = 15, GPIOPinName = "GPIO 15" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_11", GPIOPin = 17, GPIOPinName = "GPIO 17" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_12", GPIOPin = 18, GPIOPinName = "GPIO 18" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_13", GPIOPin = 27, GPIOPinName = "GPIO 27" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_15", GPIOPin = 22, GPIOPinName = "GPIO 22" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_16", GPIOPin = 23, GPIOPinName = "GPIO 23" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_18", GPIOPin = 24, GPIOPinName = "GPIO 24" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_19", GPIOPin = 10, GPIOPinName = "GPIO 10" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_21", GPIOPin = 9, GPIOPinName = "GPIO 09" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_22", GPIOPin = 25, GPIOPinName = "GPIO 25" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_23", GPIOPin = 11, GPIOPinName = "GPIO 11" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_24", GPIOPin = 8, GPIOPinName = "GPIO 08" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P1_26", GPIOPin = 7, GPIOPinName = "GPIO 07" });
            // P5 rows exist only for Rev2, mapped to GPIO 28-31; BPlus has none, so
            // updatePinNumbers disables the P5 pins on that revision.
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P5_03", GPIOPin = 28, GPIOPinName = "GPIO 28" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P5_04", GPIOPin = 29, GPIOPinName = "GPIO 29" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P5_05", GPIOPin = 30, GPIOPinName = "GPIO 30" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.Rev2, ConnectorPin = "Pin_P5_06", GPIOPin = 31, GPIOPinName = "GPIO 31" });

            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_03", GPIOPin = 2, GPIOPinName = "GPIO 02" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_05", GPIOPin = 3, GPIOPinName = "GPIO 03" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_07", GPIOPin = 4, GPIOPinName = "GPIO 04" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_08", GPIOPin = 14, GPIOPinName = "GPIO 14" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_10", GPIOPin = 15, GPIOPinName = "GPIO 15" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_11", GPIOPin = 17, GPIOPinName = "GPIO 17" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_12", GPIOPin = 18, GPIOPinName = "GPIO 18" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_13", GPIOPin = 27, GPIOPinName = "GPIO 27" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_15", GPIOPin = 22, GPIOPinName = "GPIO 22" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_16", GPIOPin = 23, GPIOPinName = "GPIO 23" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_18", GPIOPin = 24, GPIOPinName = "GPIO 24" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_19", GPIOPin = 10, GPIOPinName = "GPIO 10" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_21", GPIOPin = 9, GPIOPinName = "GPIO 09" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_22", GPIOPin = 25, GPIOPinName = "GPIO 25" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_23", GPIOPin = 11, GPIOPinName = "GPIO 11" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_24", GPIOPin = 8, GPIOPinName = "GPIO 08" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_26", GPIOPin = 7, GPIOPinName = "GPIO 07" });
            // BPlus rows for the extra 40-pin header positions, which sit at list indexes 17-24
            // that only the BPlus loops visit.
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_29", GPIOPin = 5, GPIOPinName = "GPIO 05" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_31", GPIOPin = 6, GPIOPinName = "GPIO 06" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_32", GPIOPin = 12, GPIOPinName = "GPIO 12" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_33", GPIOPin = 13, GPIOPinName = "GPIO 13" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_35", GPIOPin = 19, GPIOPinName = "GPIO 19" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_36", GPIOPin = 16, GPIOPinName = "GPIO 16" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_37", GPIOPin = 26, GPIOPinName = "GPIO 26" });
            _connectorPinMap.Add(new ConnectorPinMap() { RPiVersion = GPIOInterface.RPiVersion.BPlus, ConnectorPin = "Pin_P1_40", GPIOPin = 21, GPIOPinName = "GPIO 21" });

            // The default pins carry only connector names; their GPIO numbers are filled in by
            // updatePinNumbers when initPins runs.
            _settings = new RPiGPIOSettings();
            _settings.RPiVersion = GPIOInterface.RPiVersion.Rev2;
            _settings.GPIOPins = new List<GpioPin>();
            // The order of these 29 entries defines the index ranges used by write, initPins and
            // workerThread: 0-16 P1_03..P1_26, 17-24 P1_29..P1_40, 25-28 P5_03..P5_06.
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_03" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_05" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_07" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_08" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_10" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_11" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_12" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_13" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_15" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_16" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_18" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_19" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_21" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_22" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_23" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_24" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_26" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_29" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_31" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_32" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_33" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_35" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_36" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_37" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P1_40" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P5_03" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P5_04" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P5_05" });
            _settings.GPIOPins.Add(new GpioPin() { ConnectorPin = "Pin_P5_06" });

            // The driver starts stopped; polling begins only after SetIsEnabled("1").
            _isRunning = false;
        }

        #region "Interface methodes"
        /// <summary>
        /// Used both to tag log entries and, together with the connector pin name as address, to
        /// pick this driver's modules out of Modules.Instance.
        /// </summary>
        public override string Domain
        {
            get
            {
                return Domains.RPIGPIO;
            }
        }

        /// <summary>
        /// Raised from writePin on the calling thread and from readPin on the worker thread, so
        /// handlers can run on either.
        /// </summary>
        public event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;

        public string GetDebugMode()
        {
            if (!_settings.DebugMode)
                return "0";
            else
                return "1";
        }
        public string SetDebugMode(string mode)
        {
            // Any value other than "1", including null, turns debug logging off; the change is
            // saved at once.
            _settings.DebugMode = (mode == "1") ? true : false;
            SaveConfig();
            if (!_settings.DebugMode)
                return "0";
            else
                return "1";
        }

        /// <summary>
        /// Reports whether polling is running, not a stored setting, so it is "0" after
        /// construction until connect succeeds.
        /// </summary>
        public string GetIsEnabled()
        {
            if (!_isRunning)
                return "0";
            else
                return "1";
        }

        public string SetIsEnabled(string value)
        {
            string result;
            // Only the exact string "1" connects; any other value disconnects, and disconnect
            // checks for a null worker when nothing is running.
            if (value == "1")
            {
                // "1" only when connect ends with _isRunning true.
                result = connect() ? "1" : "0";
            }
            else
            {
                disconnect();
                result = "0";
            }

            // The current settings are saved whatever the outcome of connecting.
            SaveConfig();
            return result;
        }

        /// <summary>
        /// Constant true; no hardware check is made.
        /// </summary>
        public bool IsDeviceConnected()
        {
            return true;
        }

        /// <summary>
        /// Writes the whole settings object, including Enabled flags that updatePinNumbers has
        /// cleared.
        /// </summary>
        public bool SaveConfig()
        {
            bool result = false;
            try
            {
                // Path is BaseDirectory/config/RPiGPIOConfig.xml; if the config folder does not
                // exist XmlWriter.Create throws, the error is logged and false returned.
                string fn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, RPIGPIO_CONFIG_FILE);
                if (File.Exists(fn))
                {
                    // The old file is removed first so the new document replaces it entirely.
                    File.Delete(fn);
                }

                XmlWriterSettings writerSettings = new XmlWriterSettings();
                writerSettings.Indent = true;

                // Built from the runtime type of _settings, while LoadConfig deserializes as
                // RPiGPIOSettings.
                XmlSerializer serializer = new XmlSerializer(_settings.GetType());
                XmlWriter writer = XmlWriter.Create(fn, writerSettings);
                serializer.Serialize(writer, _settings);
                writer.Close();
                // true only once the document has been serialized and the writer closed.
                result = true;
            }
            catch (Exception ex)
            {
                // Any failure is logged at ERROR level and reported to the caller only through the
                // false return.
                Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = ex.Message + "/n" + ex.StackTrace });
            }
            return result;
        }

        /// <summary>
        /// Replaces _settings with the file contents; pins and modules are reconfigured only at the
        /// next initPins or initPin call.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(RPiGPIOSettings));
                // A missing file makes the StreamReader constructor throw; the outer catch logs it
                // and _settings keeps its current values.
                StreamReader reader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, RPIGPIO_CONFIG_FILE));
                try
                {
                    // Malformed XML is swallowed by the inner catch, so the earlier settings stay
                    // in place and the reader is still closed.
                    _settings = (RPiGPIOSettings)serializer.Deserialize(reader);
                }
                catch
                {
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = ex.Message + "/n" + ex.StackTrace });
            }
        }

        /// <summary>
        /// Returns "1" once a module with this domain and address exists, whether or not write
        /// finds a matching enabled output pin; otherwise "0" and nothing is written.
        /// </summary>
        public override string ControlOn(string address)
        {
            string result = "0";
            Module rpiModule = Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain &&
                mc.Address == address);
            if (rpiModule != null)
            {
                write(address, "1");
                result = "1";
            }
            return result;
        }

        /// <summary>
        /// Same lookup and result rule as ControlOn, writing "0" instead.
        /// </summary>
        public override string ControlOff(string address)
        {
            string result = "0";
            Module rpiModule = Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain &&
                mc.Address == address);
            if (rpiModule != null)
            {
                write(address, "0");
                result = "1";
            }
            return result;
        }

        /// <summary>
        /// Level control has no effect here; every call returns the empty string.
        /// </summary>
        public override string ControlLevel(string address, string value)
        {
            return "";
        }
        #endregion

        /// <summary>
        /// Looks the connector pin up only within the list indexes that belong to the configured
        /// revision and writes the first match through writePin; an unknown address or a pin
        /// outside those ranges writes nothing.
        /// </summary>
        private void write(string connectorPin, string val)
        {
            if (_settings.RPiVersion == GPIOInterface.RPiVersion.Rev1)
            {
                // Rev1 uses indexes 0-16 only.
                for (int i = 0; i < 17 && i < _settings.GPIOPins.Count; i++)
                {
                    GpioPin pin = _settings.GPIOPins[i];
                    if (pin.ConnectorPin == connectorPin)
                    {
                        writePin(pin, val);
                        break;
                    }
                }
            }
            else if (_settings.RPiVersion == GPIOInterface.RPiVersion.Rev2)
            {
                // Rev2 searches the P1 pins first and then the P5 pins at indexes 25-28; each
                // break leaves only its own loop.
                for (int i = 0; i < 17 && i < _settings.GPIOPins.Count; i++)
                {
                    GpioPin pin = _settings.GPIOPins[i];
                    if (pin.ConnectorPin == connectorPin)
                    {
                        writePin(pin, val);
                        break;
                    }
                }
                for (int i = 25; i < MAX_PINS && i < _settings.GPIOPins.Count; i++)
                {
                    GpioPin pin = _settings.GPIOPins[i];
                    if (pin.ConnectorPin == connectorPin)
                    {
                        writePin(pin, val);
                        break;
                    }
                }
            }
            else if (_settings.RPiVersion == GPIOInterface.RPiVersion.BPlus)
            {
                // BPlus uses indexes 0-24, all P1 pins including the 40-pin extras, and never the
                // P5 entries.
                for (int i = 0; i < 25 && i < _settings.GPIOPins.Count; i++)
                {
                    GpioPin pin = _settings.GPIOPins[i];
                    if (pin.ConnectorPin == connectorPin)
                    {
                        writePin(pin, val);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies each pin's GPIO number from the row with the current revision and connector; a
        /// pin with no row, such as P5_03 on BPlus, is disabled in settings and stays disabled
        /// after a later revision change until SetPinProperty enables it again.
        /// </summary>
        private void updatePinNumbers()
        {
            foreach (GpioPin pin in _settings.GPIOPins)
            {
                bool found = false;
                foreach (ConnectorPinMap item in _connectorPinMap)
                {
                    if (item.RPiVersion == _settings.RPiVersion &&
                        pin.ConnectorPin == item.ConnectorPin)
                    {
                        found = true;
                        pin.GPIOPin = item.GPIOPin;
                        break;
                    }
                }
                if (!found)
                {
                    pin.Enabled = false;
                }
            }
        }

        private bool connect()
        {
            if (_settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.INFORM, Description = "GPIO Connect" });
            }
            // The stop event is still set from the last disconnect; resetting it keeps the new
            // worker's WaitAny from returning immediately on every pass.
            _stopWaitHandle.Reset();
            // Every index is flagged so each input reports its current level on the first poll
            // after connecting.
            for (int i = 0; i < MAX_PINS; i++)
            {
                _initialeRead[i] = true;
            }
            try
            {
                // If the GPIO interface cannot be initialized the driver stays stopped and "0" is
                // reported.
                if (!GPIOInterface.Init())
                    return false;
                // Pins are configured and modules registered before outputs are restored, so the
                // module lookups below find modules that initPin has just added.
                initPins();
                // Set before the worker starts, because workerThread leaves its loop at once while
                // this is false.
                _isRunning = true;
                for (int i = 0; i < _settings.GPIOPins.Count; i++)
                {
                    GpioPin pin = _settings.GPIOPins[i];
                    // Restores each enabled output to the SENSOR_DIGTAL_VALUE stored in its
                    // module; a module holding "1" drives its pin high again after reconnecting.
                    if (pin.Enabled && pin.IsOutput)
                    {
                        Module rpiModule = Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain &&
                            mc.Address == pin.ConnectorPin);
                        ModuleParameter parameter = rpiModule.FindProperty(ModuleParameter.SENSOR_DIGTAL_VALUE);
                        if (parameter != null)
                        {
                            write(pin.ConnectorPin, parameter.Value);
                        }
                    }
                }
                // The worker starts last, after every pin has been configured and restored.
                _workerTask = new Thread(new ThreadStart(workerThread));
                _workerTask.Start();
            }
            catch 
            { 
            }
            // Exceptions after Init are swallowed, so the result is whatever _isRunning holds at
            // this point.
            return _isRunning;
        }

        private void disconnect()
        {
            if (_settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.INFORM, Description = "GPIO Disconnect" });
            }
            // Cleared first so the worker leaves its loop after the current scan; setting the stop
            // event cuts its 50 ms wait short.
            _isRunning = false;
            _stopWaitHandle.Set();
            try
            {
                int cnt = 0;
                // Waits at most 20 × 50 ms = 1 s for the worker to finish before aborting it.
                while (_workerTask != null && cnt < 20 && _workerTask.IsAlive)
                {
                    Thread.Sleep(50);
                    cnt++;
                }
                if (_workerTask != null && _workerTask.IsAlive)
                    _workerTask.Abort();
                // The interface is closed after the wait and any abort.
                GPIOInterface.Close();
            }
            catch 
            {
            }
            // Cleared even when an exception was swallowed above, so the next connect creates a
            // fresh thread.
            _workerTask = null;
        }

        /// <summary>
        /// Refreshes GPIO numbers for the current revision, then configures the same index ranges
        /// that write and workerThread use for that revision.
        /// </summary>
        private void initPins()
        {
            updatePinNumbers();
            if (_settings.RPiVersion == GPIOInterface.RPiVersion.Rev1)
            {
                for (int i = 0; i < 17 && i < _settings.GPIOPins.Count; i++)
                {
                    initPin(i);
                }
            }
            else if (_settings.RPiVersion == GPIOInterface.RPiVersion.Rev2)
            {
                for (int i = 0; i < 17 && i < _settings.GPIOPins.Count; i++)
                {
                    initPin(i);
                }
                for (int i = 25; i < MAX_PINS && i < _settings.GPIOPins.Count; i++)
                {
                    initPin(i);
                }
            }
            else if (_settings.RPiVersion == GPIOInterface.RPiVersion.BPlus)
            {
                for (int i = 0; i < 25 && i < _settings.GPIOPins.Count; i++)
                {
                    initPin(i);
                }
            }
        }

        /// <summary>
        /// Re-initializes every list entry with this connector name, regardless of the revision's
        /// index ranges; used after a single pin's setting changes.
        /// </summary>
        private void initPin(string connectorPin)
        {
            for (int i=0; i<_settings.GPIOPins.Count; i++)
            {
                if (_settings.GPIOPins[i].ConnectorPin == connectorPin)
                {
                    initPin(i);
                }
            }
        }

        /// <summary>
        /// Applies one pin's settings to the hardware and aligns its module: an enabled pin gets
        /// its direction, then a module is added or retyped; a disabled pin's module is removed.
        /// </summary>
        private void initPin(int i)
        {
            GpioPin pin = _settings.GPIOPins[i];
            Module rpiModule = Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain &&
                               mc.Address == pin.ConnectorPin);
            if (pin.Enabled)
            {
                GPIOInterface.SetDirection(pin.GPIOPin, pin.IsOutput);
                if (!pin.IsOutput)
                {
                    // Pull resistors are set only for inputs.
                    GPIOInterface.SetResistor(pin.GPIOPin, pin.GPIOResistor);
                }
                // A new module is typed digital output or digital input by direction and gets one
                // SENSOR_DIGTAL_VALUE property.
                if (rpiModule == null)
                {
                    List<ModuleParameter> pars = new List<ModuleParameter>();
                    ModuleParameter par = new ModuleParameter() { Name = ModuleParameter.SENSOR_DIGTAL_VALUE };
                    pars.Add(par);
                    if (!pin.IsOutput)
                    {
                        // Flagged so the first poll reports the new input's level.
                        _initialeRead[i] = true;
                    }
                    Modules.Instance.Add(new Module() { Domain = this.Domain, Address = pin.ConnectorPin, DeviceType = pin.IsOutput ? Module.DeviceTypes.S_DIGITAL_OUTPUT : Module.DeviceTypes.S_DIGITAL_INPUT, Properties = pars });
                }
                else
                {
                    if (!pin.IsOutput)
                    {
                        // An existing input module keeps a type such as S_DOOR, S_LEAK or
                        // S_MOTION; only a module still typed as digital output is switched to
                        // digital input, which lets readPin report door, leak and motion
                        // properties.
                        if (rpiModule.DeviceType == Module.DeviceTypes.S_DIGITAL_OUTPUT)
                        {
                            if (rpiModule.FindProperty(ModuleParameter.SENSOR_DIGTAL_VALUE) == null)
                                rpiModule.Properties.Add(new ModuleParameter() { Name = ModuleParameter.SENSOR_DIGTAL_VALUE });
                            rpiModule.DeviceType = Module.DeviceTypes.S_DIGITAL_INPUT;
                            _initialeRead[i] = true;
                        }
                    }
                    else
                    {
                        // Any non-output type, including S_DOOR, is switched to digital output
                        // when the pin is an output.
                        if (rpiModule.DeviceType != Module.DeviceTypes.S_DIGITAL_OUTPUT)
                        {
                            // The value property is added only when missing, so a stored value
                            // survives the retyping.
                            if (rpiModule.FindProperty(ModuleParameter.SENSOR_DIGTAL_VALUE) == null)
                                rpiModule.Properties.Add(new ModuleParameter() { Name = ModuleParameter.SENSOR_DIGTAL_VALUE });
                            rpiModule.DeviceType = Module.DeviceTypes.S_DIGITAL_OUTPUT;
                        }
                    }
                }
            }
            else
            {
                // For a disabled pin the module, if any, is removed; List.Remove with null just
                // returns false.
                Modules.Instance.ModuleList.Remove(rpiModule);
            }
        }

        /// <summary>
        /// Polls one enabled input and raises DriverPropertyChangedEvent only on a flagged first
        /// read or a level change; the property name follows the module's DeviceType, with "1" for
        /// high and "0" for low.
        /// </summary>
        private void readPin(int i)
        {
            GpioPin pin = _settings.GPIOPins[i];
            if (pin.Enabled && !pin.IsOutput)
            {
                bool val = GPIOInterface.Read(pin.GPIOPin);
                if (_initialeRead[i] || _oldValues[i] != val)
                {
                    _oldValues[i] = val;
                    // The flag is cleared and the level stored before the module lookup, so a
                    // missing module is not retried until the level changes again.
                    _initialeRead[i] = false;
                    string valStr = val ? "1" : "0";
                    Module rpiModule = Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain &&
                        mc.Address == pin.ConnectorPin);
                    if (rpiModule != null)
                    {
                        // S_GENERIC is reported the same way as a digital input.
                        if (rpiModule.DeviceType == Module.DeviceTypes.S_DIGITAL_INPUT ||
                            rpiModule.DeviceType == Module.DeviceTypes.S_GENERIC)
                        {
                            DriverPropertyChangedEvent(new DriverPropertyChangedData()
                            {
                                Domain = Domain,
                                Address = pin.ConnectorPin,
                                Property = ModuleParameter.SENSOR_DIGTAL_VALUE,
                                Value = valStr
                            });
                        }
                        else if (rpiModule.DeviceType == Module.DeviceTypes.S_DOOR)
                        {
                            DriverPropertyChangedEvent(new DriverPropertyChangedData()
                            {
                                Domain = Domain,
                                Address = pin.ConnectorPin,
                                Property = ModuleParameter.SENSOR_DOORWINDOW,
                                Value = valStr
                            });
                        }
                        else if (rpiModule.DeviceType == Module.DeviceTypes.S_LEAK)
                        {
                            DriverPropertyChangedEvent(new DriverPropertyChangedData()
                            {
                                Domain = Domain,
                                Address = pin.ConnectorPin,
                                Property = ModuleParameter.SENSOR_LEAK,
                                Value = valStr
                            });
                        }
                        else if (rpiModule.DeviceType == Module.DeviceTypes.S_MOTION)
                        {
                            DriverPropertyChangedEvent(new DriverPropertyChangedData()
                            {
                                Domain = Domain,
                                Address = pin.ConnectorPin,
                                Property = ModuleParameter.SENSOR_MOTION,
                                Value = valStr
                            });
                        }
                        else
                        {
                            // Any other device type raises no event and is logged only in debug
                            // mode.
                            if (_settings.DebugMode)
                            {
                                Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DeviceType: "+rpiModule.DeviceType.ToString() });
                            }
                        }
                    }
                    else
                    {
                        if (_settings.DebugMode)
                        {
                            Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Error readPin, module not found. Module:" + i.ToString() });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drives only enabled outputs: val "1" sets the pin high and any other string sets it low,
        /// while the event carries val as given.
        /// </summary>
        private void writePin(GpioPin pin, string val)
        {
            if (pin.Enabled && pin.IsOutput)
            {
                GPIOInterface.Write(pin.GPIOPin, val == "1");
                DriverPropertyChangedEvent(new DriverPropertyChangedData() 
                { 
                    Domain = Domain, 
                    Address = pin.ConnectorPin, 
                    Property = ModuleParameter.SENSOR_DIGTAL_VALUE, 
                    Value = val 
                });
            }
        }

        /// <summary>
        /// Scans the revision's input indexes, then waits up to 50 ms or until a wait handle is
        /// signaled, giving about 20 scans per second plus read time; it ends once _isRunning is
        /// false.
        /// </summary>
        private void workerThread()
        {
            // Invariant culture for this thread so any culture-sensitive formatting in the polling
            // code does not depend on the system locale.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            while (_isRunning)
            {
                // The revision is read on every pass, so SetRevision takes effect on the next
                // scan.
                if (_settings.RPiVersion == GPIOInterface.RPiVersion.Rev1)
                {
                    for (int i = 0; i < 17 && i < _settings.GPIOPins.Count; i++)
                    {
                        readPin(i);
                    }
                }
                else if (_settings.RPiVersion == GPIOInterface.RPiVersion.Rev2)
                {
                    for (int i = 0; i < 17 && i < _settings.GPIOPins.Count; i++)
                    {
                        readPin(i);
                    }
                    for (int i = 25; i < MAX_PINS && i < _settings.GPIOPins.Count; i++)
                    {
                        readPin(i);
                    }
                }
                else if (_settings.RPiVersion == GPIOInterface.RPiVersion.BPlus)
                {
                    for (int i = 0; i < 25 && i < _settings.GPIOPins.Count; i++)
                    {
                        readPin(i);
                    }
                }

                // The return value is ignored; signaling either event only ends the wait early,
                // and the loop condition decides whether to continue.
                WaitHandle.WaitAny(_waitHandles, 50);
            }
        }

        /// <summary>
        /// Returns "" for an unknown connector pin or command; GPIOResistor is returned as the
        /// enum's numeric value.
        /// </summary>
        public string GetPinProperty(string connectorPin, string command)
        {
            string result = "";
            GpioPin pin = _settings.GPIOPins.Find(p => p.ConnectorPin == connectorPin);
            if (pin != null)
            {
                if (command == "Enabled")
                    result = pin.Enabled ? "1" : "0";
                else if (command == "IsOutput")
                    result = pin.IsOutput ? "1" : "0";
                else if (command == "GPIOResistor")
                    result = ((int)pin.GPIOResistor).ToString();
            }
            return result;
        }

        /// <summary>
        /// Changes one pin setting, saves it and reapplies it through initPin; returns "" when the
        /// pin or command is unknown.
        /// </summary>
        public string SetPinProperty(string connectorPin, string command, string value)
        {
            string result = "";
            GpioPin pin = _settings.GPIOPins.Find(p => p.ConnectorPin == connectorPin);
            if (pin != null)
            {
                if (command == "Enabled")
                {
                    // "1" enables; any other value disables, and initPin then removes the pin's
                    // module.
                    pin.Enabled = (value == "1") ? true : false;
                    SaveConfig();
                    result = pin.Enabled ? "1" : "0";
                    initPin(pin.ConnectorPin);
                }
                else if (command == "IsOutput")
                {
                    // initPin retypes the module for the new direction; a pin that becomes an
                    // input reports its level on the next poll.
                    pin.IsOutput = (value == "1") ? true : false;
                    SaveConfig();
                    result = pin.IsOutput ? "1" : "0";
                    initPin(pin.ConnectorPin);
                }
                else if (command == "GPIOResistor")
                {
                    // "2" selects PULL_UP and "1" PULL_DOWN; any other value except "0" leaves the
                    // resistor unchanged but still reapplies and saves it.
                    if (value == "0")
                        pin.GPIOResistor = GPIOInterface.GPIOResistor.OFF;
                    else if (value == "2")
                        pin.GPIOResistor = GPIOInterface.GPIOResistor.PULL_UP;
                    else if (value == "1")
                        pin.GPIOResistor = GPIOInterface.GPIOResistor.PULL_DOWN;
                    initPin(pin.ConnectorPin);
                    SaveConfig();
                    result = ((int)pin.GPIOResistor).ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// The revision as the enum's numeric value.
        /// </summary>
        public string GetRevision()
        {
            return ((int)_settings.RPiVersion).ToString();
        }

        public string SetRevision(string revision)
        {
            // "0", "1" and "2" select Rev1, Rev2 and BPlus; any other value keeps the current
            // revision.
            if (revision == "0")
                _settings.RPiVersion = GPIOInterface.RPiVersion.Rev1;
            else if (revision == "1")
                _settings.RPiVersion = GPIOInterface.RPiVersion.Rev2;
            else if (revision == "2")
                _settings.RPiVersion = GPIOInterface.RPiVersion.BPlus;
            // Remaps GPIO numbers and reconfigures pins for the new revision, disabling those
            // missing from its table, before the settings are saved.
            initPins();
            SaveConfig();
            // Reports the revision now in effect, which differs from the argument when that was
            // not recognized.
            return ((int)_settings.RPiVersion).ToString();
        }
    }
}

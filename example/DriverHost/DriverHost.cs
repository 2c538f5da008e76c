// Example host: does the part of the home-automation host (not part of this project) that loads
// these drivers, listens to their events and invokes their commands by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using GenericDriver;
using MQTTClientDriver;
using RPiGPIODriver;
using SMSGateway;
using VirtualDriver;

namespace DriverHost
{
    /// <summary>
    /// Keeps a table from name to object, holding each driver under its Domain and the SMS service
    /// under "SMS", so that Execute can reach any of them by the first word of a command. Driver
    /// events and received SMS messages are written to the output writer.
    /// </summary>
    public class DriverHost
    {
        private const string SMS_CONFIG_FILE = "SMSService.xml";
        private readonly TextWriter _output;
        private readonly List<DriverInterface> _drivers = new List<DriverInterface>();
        private readonly Dictionary<string, object> _targets = new Dictionary<string, object>();
        private readonly SMSService _sms;

        public DriverHost(TextWriter output)
        {
            _output = output;
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Modules.CONFIG_DIRECTORY);
            // Creating the config directory first means it exists before LoadModules runs and
            // before the SMS config path is checked; the call does nothing if the directory
            // already exists.
            Directory.CreateDirectory(config);
            Modules.Instance.LoadModules();

            _drivers.Add(new TestDriver.TestDriver());
            _drivers.Add(new MQTTClient());
            _drivers.Add(new Virtual());
            _drivers.Add(new RPiGPIO());
            foreach (DriverInterface driver in _drivers)
            {
                driver.LoadConfig();
                driver.DriverPropertyChangedEvent += onDriverPropertyChanged;
                // A later driver with the same Domain replaces the earlier one in the table. The
                // "SMS" entry set below would also replace a driver whose Domain is "SMS".
                _targets[driver.Domain] = driver;
            }

            string smsConfig = Path.Combine(config, SMS_CONFIG_FILE);
            if (File.Exists(smsConfig))
            {
                using (StreamReader reader = new StreamReader(smsConfig))
                {
                    _sms = (SMSService)new XmlSerializer(typeof(SMSService)).Deserialize(reader);
                }
            }
            else
            {
                // Without a saved config, the service starts with an empty shortcut collection.
                _sms = new SMSService() { SMSShortcutCollection = new SMSShortcutCollection() };
            }
            _sms.ShortMessageReceivedEvent += msg => _output.WriteLine("sms " + msg.Sender + " " + msg.Message);
            _targets["SMS"] = _sms;
        }

        private void onDriverPropertyChanged(DriverPropertyChangedData data)
        {
            // The value is stored only when a known module matches the domain and address. A
            // property seen for the first time is added to that module. The event line is printed
            // either way.
            GenericDriver.Module module = Modules.Instance.Find(data.Domain, data.Address);
            if (module != null)
            {
                ModuleParameter parameter = module.FindProperty(data.Property);
                if (parameter == null)
                {
                    parameter = new ModuleParameter() { Name = data.Property };
                    module.Properties.Add(parameter);
                }
                parameter.Value = data.Value;
            }
            _output.WriteLine("event " + data.Domain + " " + data.Address + " " + data.Property + " " + data.Value);
        }

        // <target> <method> [arguments]: the last argument takes the rest of the line.
        public string Execute(string line)
        {
            // Splitting into at most three pieces keeps everything after the method name together,
            // so "Virtual Set a b c" gives "Virtual", "Set" and "a b c".
            string[] words = line.Trim().Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            object target;
            if (words.Length < 2 || !_targets.TryGetValue(words[0], out target))
            {
                return "error: unknown target";
            }
            MethodInfo method = target.GetType().GetMethod(words[1], BindingFlags.Public | BindingFlags.Instance);
            if (method == null)
            {
                return "error: unknown method " + words[1];
            }
            ParameterInfo[] parameters = method.GetParameters();
            // The limit makes the last parameter take the rest of the text, so "x y z" becomes "x"
            // and "y z" for two parameters. The minimum of 1 makes any text sent to a method with
            // no parameters count as one argument, which the next check rejects.
            string[] arguments = words.Length < 3 ? new string[0] : words[2].Split(new char[] { ' ' }, Math.Max(parameters.Length, 1), StringSplitOptions.RemoveEmptyEntries);
            if (arguments.Length != parameters.Length)
            {
                return "error: " + words[1] + " takes " + parameters.Length + " argument(s)";
            }
            try
            {
                object[] values = new object[arguments.Length];
                for (int i = 0; i < arguments.Length; i++)
                {
                    // Each argument is converted with the invariant culture, so "1.5" parses as a
                    // double whatever the machine's locale; a failed conversion is caught below.
                    values[i] = Convert.ChangeType(arguments[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                }
                object result = method.Invoke(target, values);
                // Invoke returns null for void methods, which gives an empty reply.
                return result == null ? "" : result.ToString();
            }
            catch (Exception ex)
            {
                // Invoke wraps exceptions thrown by the method, so the inner exception's message
                // is reported when there is one.
                return "error: " + (ex.InnerException ?? ex).Message;
            }
        }

        public void Close()
        {
            // Module state is saved before each driver gets SetIsEnabled("0") and the SMS service
            // is stopped.
            Modules.Instance.SaveModules();
            foreach (DriverInterface driver in _drivers)
            {
                driver.SetIsEnabled("0");
            }
            _sms.Stop();
        }
    }
}

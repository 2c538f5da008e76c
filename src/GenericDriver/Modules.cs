/*
 * Process-wide registry of modules backed by one static LockedList that is created on first access
 * to Instance. Adding a module re-sorts the whole list. LoadModules and SaveModules read and write
 * the list as XML at config/modules.xml under the application base directory.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace GenericDriver
{
    public class Modules
    {
        const string MODULES_FILE = "modules.xml";
        public const string CONFIG_DIRECTORY = "config";

        static Modules _instance;
        static LockedList<Module> _modules;

        public static Modules Instance
        {
            get
            {
                // The first caller creates both the instance and the shared list, so ModuleList is
                // usable only after Instance has been read.
                if (_instance == null)
                {
                    _instance = new Modules();
                    _modules = new LockedList<Module>();
                }
                return _instance;
            }
        }

        public LockedList<Module> ModuleList
        {
            get
            {
                return _modules;
            }
        }

        /// <summary>
        /// Each add re-sorts every module's properties and the module order, so a bulk load pays
        /// one full sort per item.
        /// </summary>
        public void Add(Module item)
        {
            _modules.Add(item);
            sortModules();
        }

        public void Clear()
        {
            _modules.Clear();
        }

        public Module Find(Predicate<Module> match)
        {
           return _modules.Find(match);
        }

        public void RemoveAll(Predicate<Module> match)
        {
            _modules.RemoveAll(match);
        }

        public void Sort(Comparison<Module> comparison)
        {
            _modules.Sort(comparison);
        }

        /// <summary>
        /// Properties sort by Name with string.CompareTo, and modules sort by Domain and Address
        /// joined without a separator. Example: domain "Virtual" with address "12" sorts on
        /// "Virtual12", so "Ab" plus "c" and "A" plus "bc" compare equal.
        /// </summary>
        void sortModules()
        {
            
            foreach (Module mod in Instance.ModuleList)
            {
                mod.Properties.Sort((ModuleParameter p1, ModuleParameter p2) => p1.Name.CompareTo(p2.Name));
            }

            Instance.Sort((Module m1, Module m2) =>
            {
                string s1 = m1.Domain + m1.Address;
                string s2 = m2.Domain + m2.Address;
                return s1.CompareTo(s2);
            });
        }

        /// <summary>
        /// A missing or unreadable file is swallowed silently and leaves the list as it was. A
        /// deserialization error is written to the console, also before any change is made. DTDs
        /// are rejected and no XML resolver is used.
        /// </summary>
        public void LoadModules()
        {
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(LockedList<Module>));
                StreamReader reader = new StreamReader(Path.Combine( AppDomain.CurrentDomain.BaseDirectory, CONFIG_DIRECTORY, MODULES_FILE));

                try
                {
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                    readerSettings.XmlResolver = null;
                    LockedList<Module> modules = (LockedList<Module>)deserializer.Deserialize(XmlReader.Create(reader, readerSettings));
                    // Clearing happens only after the whole file has deserialized, so a bad file
                    // never empties the registry.
                    Instance.Clear();
                    foreach (Module dev in modules)
                    {
                        Instance.Add(dev);
                    }
                }
                catch (Exception exp)
                {
                    Console.WriteLine("Eror LoadModules:" + exp.Message + exp.StackTrace);
                }

                reader.Close();
            }
            catch
            { }
            
        }

        /// <summary>
        /// Deletes any existing file before writing, and returns true only if serialization and
        /// close completed without an exception.
        /// </summary>
        public bool SaveModules()
        {
            bool bRes = false;

            try
            {
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_DIRECTORY, MODULES_FILE);
                if (File.Exists(filePath)) File.Delete(filePath);              

                 XmlWriterSettings settings = new XmlWriterSettings();
                 settings.Indent = true;
                XmlSerializer serializator = new XmlSerializer(typeof(LockedList<Module>));
                   
                XmlWriter writer = XmlWriter.Create(filePath,settings);
                serializator.Serialize(writer, Instance.ModuleList);
                writer.Close();

                bRes = true;
            }
            catch
            { }

            return bRes;
        }

        /// <summary>
        /// Exact match on both fields; returns the first module in sort order, or null when none
        /// matches.
        /// </summary>
        public Module Find(string domain, string address)
        {
            return Instance.Find(m2 => m2.Domain == domain && m2.Address == address);
        }
    }
}

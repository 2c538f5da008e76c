/*
 * Fixed domain names that tag each module and driver. DriverBase reports Unkonown by default, and
 * module lookups match these strings exactly, so their spelling must stay as written.
 */
namespace GenericDriver
{
    public class Domains
    {
        public const string UNKONOWN = "Unkonown";
        public const string AUTOMATION = "Automation";
        public const string EASYIOTWEBINTERACE = "EasyIoTWebinterface";
        public const string EASYIOTSMSINTERACE = "EasyIoTSMSInterface";
        public const string EASYIOTSYSTEM = "EasyIoTSystem";
        public const string MYSENSORS = "MySensors";
        public const string RPIGPIO = "RPiGPIO";
        public const string ESP8266 = "Esp8266";
        public const string VIRTUAL = "Virtual";
        public const string MQTTCLIENT = "MQTTClient";
    }
}

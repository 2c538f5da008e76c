namespace VirtualDriver
{
    /*
     * This class is used to store the current Settings of the driver. The Settings are serialized and stored
     * in the config directory.
     */
    public class VirtualSettings
    {
        // The current mode of the driver. 0 is the default mode, 1 the debug mode.
        public bool DebugMode { get; set; }
    }
}

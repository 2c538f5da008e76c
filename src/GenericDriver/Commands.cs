namespace GenericDriver
{
    /// <summary>
    /// Constants are compiled into callers, so a changed value reaches other assemblies only after
    /// they are rebuilt.
    /// </summary>
    public class Commands
    {
        //commands processed by Handler
        public const string SET_IS_ENABLED = "SetIsEnabled";
        public const string GET_IS_ENABLED = "GetIsEnabled";
        public const string ADD_NODE = "AddNode";
        public const string SET_DEBUG_MODE = "SetDebugMode";
        public const string GET_DEBUG_MODE = "GetDebugMode";
        //cannot be distinguish between digital inputs and digital outputs. The easyIoTSystem always write 0 or1
        public const string CONTROL_ON = "ControlOn";
        public const string CONTROL_OFF = "ControlOff";
    }
}

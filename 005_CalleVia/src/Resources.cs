namespace CalleVia
{
    /// <summary>
    /// Keys of the string resources the offline main window reads; each value is its own name.
    /// </summary>
    public static class Resources
    {
        public const string Main_DevsTree_RemoteGroupName = nameof(Main_DevsTree_RemoteGroupName);
        public const string Main_DevsTree_LocalGroupName = nameof(Main_DevsTree_LocalGroupName);
        public const string Msg_Device_Must_Online = nameof(Msg_Device_Must_Online);
        public const string Notice_Left_Tree_Disable = nameof(Notice_Left_Tree_Disable);
        public const string Notice_Left_Tree_Enable = nameof(Notice_Left_Tree_Enable);
        public const string Dict_Transmission_Start = nameof(Dict_Transmission_Start);
        public const string Dict_Transmission_Stop = nameof(Dict_Transmission_Stop);
        public const string Main_Firmware_Version_Too_Low = nameof(Main_Firmware_Version_Too_Low);
    }
}

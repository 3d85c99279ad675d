namespace CyroTo.Events
{
    /// <summary>
    /// Two-valued MQTT connection status; ConnectRepeat is the default value 0.
    /// </summary>
    public enum MqttConnectedStatus
    {
        ConnectRepeat, 
        Connected
    }
}

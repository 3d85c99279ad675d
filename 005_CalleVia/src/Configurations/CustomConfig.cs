namespace CalleVia.Configurations
{
    /// <summary>
    /// config/custom.json: per-install overrides of the app.
    /// </summary>
    public class CustomConfig
    {
        /// <summary>
        /// File name, without ".exe", of the OPC server under opcserver86\; empty means EltaTia.
        /// </summary>
        public string OpcServerExe { get; set; }
    }
}

namespace CalleVia.Configurations
{
    /// <summary>
    /// config/login.json: which sign-in kinds the login window offers.
    /// </summary>
    public class LoginConfig
    {
        public bool? CCLoginEnable { get; set; }

        public bool? CertLoginEnable { get; set; }
    }
}

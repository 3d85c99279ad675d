/*
 * The JSON shape inside the encrypted profile: an auto-login flag plus a map from "type#account"
 * to password.
 */
namespace CalleVia.Utils;

using System.Collections.Generic;

public class ProfileClass
{
    public bool AutoLogin { get; set; }

    /// <summary>
    /// type#account pwd.
    /// </summary>
    public Dictionary<string, string> Users { get; set; }
}

/*
 * Keeps one remembered login (type, account, password) and the auto-login flag in a "profile" file
 * under the roaming AppData\FENRINIX\PlcnetTool folder. The file is AES-encrypted with this
 * machine's UUID bytes as the key. LoadUsers decrypts and parses the file, or starts from an empty
 * profile, and keeps the result in profileClass. SaveUser then reuses that object, replaces its
 * users with a single "type#account" entry, and writes it back. Both methods catch and log every
 * exception, so a caller gets a default tuple or nothing rather than an error.
 */
namespace CalleVia.Utils;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CyroTo.Abstractions;
using CyroTo.Authorization;
using CyroTo.Utils;

/// <summary>
/// 自动登录的管理器.
/// </summary>
public class AutoLoginManager
{
    private const string DB_FILE = "profile";

    private readonly ISimpleLogger logger;

    /// <summary>
    /// Read once in the constructor. Its byte form is the key passed to both AESDecrypt and
    /// AESEncrypt, so reads and writes use the same key.
    /// </summary>
    private readonly Guid serialnumber;

    /// <summary>
    /// Keyed by (type, account). SaveUser clears it before adding, so it holds at most one entry.
    /// </summary>
    private ConcurrentDictionary<(LoginType type, string account), string> users;
    /// <summary>
    /// Null until LoadUsers or SaveUser assigns it.
    /// </summary>
    private ProfileClass profileClass;

    /// <summary>
    /// Initializes a new instance of the <see cref="AutoLoginManager"/> class.
    /// 自动登录的管理器.
    /// </summary>
    /// <param name="logger">Logger.</param>
    public AutoLoginManager(ISimpleLogger logger)
    {
        this.logger = logger;

        this.users = new ConcurrentDictionary<(LoginType type, string account), string>();
        this.serialnumber = EnvironmentExtension.GetMachineUUID();
    }

    /// <summary>
    /// Returns the stored auto-login flag and the first stored user. With no file, a null Users map
    /// or any failure, it returns (false, default, "", "").
    /// </summary>
    internal async Task<(bool autoLogin, LoginType loginType, string account, string pwd)> LoadUsers()
    {
        try
        {
            var filePath = CheckDir();
            if (File.Exists(filePath))
            {
                this.profileClass = await this.ReadDBFile(filePath);
            }
            else
            {
                this.profileClass = new ProfileClass();
            }

            // A null Users map gives a null pair and the fallback return. An empty map gives a
            // default pair with a null key, which makes the Split below throw and end in the
            // catch's default result.
            var kvp = this.profileClass.Users?.FirstOrDefault();
            if (kvp.HasValue)
            {
                // The key has the form SaveUser writes: "2#user01" gives LoginType 2 and account
                // "user01". If the account contains '#', only the part before its first '#' is
                // returned.
                var loginType = (LoginType)int.Parse(kvp.Value.Key.Split('#')[0]);
                var account = kvp.Value.Key.Split('#')[1];
                return (this.profileClass.AutoLogin, loginType, account, kvp.Value.Value);
            }

            return (false, default, string.Empty, string.Empty);
        }
        catch (Exception ex)
        {
            this.logger.Error("load users failed!", ex, "DefaultError");
            return (false, default, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Creates the folder when missing, so the later WriteAllBytes does not fail on a missing
    /// directory.
    /// </summary>
    private static string CheckDir()
    {
        var appdataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENRINIX", "PlcnetTool");
        var filePath = Path.Combine(appdataDir, DB_FILE);
        if (!Directory.Exists(appdataDir))
        {
            Directory.CreateDirectory(appdataDir);
        }

        return filePath;
    }

    /// <summary>
    /// Stores exactly one user. Earlier entries are cleared, so saving a second account replaces
    /// the first. A loaded profile object is reused, but both its flag and its users are
    /// overwritten.
    /// </summary>
    internal async Task SaveUser(LoginType loginType, string account, string pwd, bool autoLogin)
    {
        try
        {
            this.users.Clear();
            // The map was just cleared, so AddOrUpdate always takes the add path.
            this.users.AddOrUpdate((loginType, account), pwd, (k, v) => pwd);
            var filePath = CheckDir();

            if (this.profileClass == null)
            {
                this.profileClass = new ProfileClass();
            }

            this.profileClass.AutoLogin = autoLogin;
            // For example, type 2 and account "user01" become the key "2#user01", which LoadUsers
            // splits apart again.
            this.profileClass.Users = this.users.ToDictionary(i => $"{(int)i.Key.type}#{i.Key.account}", i => i.Value);

            await this.WriteDBFile(filePath, this.profileClass);
        }
        catch (Exception ex)
        {
            this.logger.Error("save user failed!", ex, "DefaultError");
        }
    }

    private async Task<ProfileClass> ReadDBFile(string filePath)
    {
        // Everything below runs synchronously. The awaited completed task only lets the method be
        // declared async.
        await Task.CompletedTask;
        // Decrypts the whole file, then parses UTF-8 JSON. A decrypt or parse error propagates to
        // LoadUsers' catch.
        var bytes = SecurityExtension.AESDecrypt(File.ReadAllBytes(filePath), this.serialnumber.ToByteArray());
        return JsonConvert.DeserializeObject<ProfileClass>(Encoding.UTF8.GetString(bytes));
    }

    private Task WriteDBFile(string filePath, ProfileClass profileClass)
    {
        return Task.Run(() =>
        {
            // Serializes, encodes as UTF-8 and encrypts with the same key ReadDBFile uses, then
            // overwrites the whole file on a thread-pool thread.
            var bytes = SecurityExtension.AESEncrypt(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(profileClass)), this.serialnumber.ToByteArray());
            File.WriteAllBytes(filePath, bytes);
        });
    }
}

/*
 * Saves remembered logins as JSON in data.bin at the root of the drive the application starts
 * from, keyed by login type and user name, and reads them back. Passwords are encrypted with
 * Windows DPAPI for the current user before writing and decrypted after reading, while the
 * in-memory users dictionary keeps plain text. AddSaveUser rewrites the whole file from users, so
 * ReadUsers must run first or earlier entries on disk are lost.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using EltaTia.Models;

namespace EltaTia.Utils
{
    public class UserBinHelper
    {
        private static readonly Lazy<UserBinHelper> _lazy = new Lazy<UserBinHelper>(() => new UserBinHelper());
        public static UserBinHelper Intrance = _lazy.Value;

        private Dictionary<string, User> users = new Dictionary<string, User>();
        /// <summary>
        /// GetPathRoot keeps only the root, so a start path on drive C: gives C:\data.bin.
        /// </summary>
        private string path =Path.Combine(Path.GetPathRoot(Application.StartupPath),"data.bin");

        private UserBinHelper() { }

        internal string FilePath { get => path; }
        public void AddSaveUser(string userName, string pwd, bool cheRemPwd, LoginType loginType)
        {
            var user = new User() { Username = userName, Type = loginType };
            // FileMode.Create truncates an existing file at once, so a failure later in this
            // method leaves the file empty or partly written.
            using (var fs = new FileStream(path, FileMode.Create))
            {
                var serializer = new JsonSerializer();
                // When the password is not to be remembered, an empty string is stored, and
                // ProtectPassword passes it through unencrypted.
                if (cheRemPwd)
                {
                    user.Password = pwd;
                }
                else
                {
                    user.Password = "";
                }

                if(users!=null && users.ContainsKey(user.Username))
                {
                    users.Remove(user.Username);
                }

                // Keys have the form "{loginType}_{userName}", so one name under two login types
                // gives two entries, and an existing entry for the same pair is replaced.
                if (users.ContainsKey(GenKey(user.Username,loginType)))
                {
                    //已经存在
                    users[GenKey(user.Username, loginType)] = user;
                }
                else
                {
                    users.Add($"{loginType}_{user.Username}", user);
                }
                
                // Builds an encrypted copy for the file, so the users dictionary itself keeps
                // plain-text passwords for later reads; null entries stay null.
                var stored = users.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value == null ? null : new User()
                    {
                        Username = kv.Value.Username,
                        Password = ProtectPassword(kv.Value.Password),
                        Type = kv.Value.Type
                    });

                using (var writer = new StreamWriter(fs))
                {
                    serializer.Serialize(writer, stored);
                }
            }
        }

        public Dictionary<string, User> ReadUsers()
        {
            // OpenOrCreate creates an empty file when none exists, which then yields a new empty
            // dictionary below.
            using (var fs = new FileStream(path, FileMode.OpenOrCreate))
            {
                
                if (fs.Length > 0)
                {
                    try
                    {
                        var serializer = new JsonSerializer();
                        using (var reader = new StreamReader(fs))
                        {
                            // Replaces the cached users with the file's contents and decrypts each
                            // password in place; the returned dictionary is the same instance
                            // AddSaveUser later writes from.
                            users = serializer.Deserialize(reader, typeof(Dictionary<string, User>)) as Dictionary<string, User>;
                            if (users != null)
                            {
                                foreach (var u in users.Values)
                                {
                                    if (u != null)
                                    {
                                        u.Password = UnprotectPassword(u.Password);
                                    }
                                }
                            }
                            return users;
                        }

                    }
                    catch
                    {
                        // Any read or JSON failure returns null; if deserializing throws, users
                        // keeps whatever it held before.
                        return null;
                    }

                }
                else
                {

                    return users = new Dictionary<string, User>();

                }
            }
        }

        /// <summary>
        /// Rereads the file through ReadUsers on every call, which also refreshes the cached
        /// dictionary.
        /// </summary>
        public User ReadUser(string userName, LoginType loginType)
        {
            // Gives null if ReadUsers returned null for an unreadable file; an unknown user gives
            // null.
            return ReadUsers()?.FirstOrDefault(i => i.Key.Equals(GenKey(userName,loginType))).Value;
        }

        /// <summary>
        /// Acts only when the file exists: it then deletes the file, empties the cache and runs the
        /// callback. With no file, the cache and the callback are left alone.
        /// </summary>
        public void Clear(Action action = null)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                users = new Dictionary<string, User>();
                if (action != null)
                {
                    action();
                }
            }
        }

        private string GenKey(string userName,LoginType loginType)
        {
            return $"{loginType}_{userName}";
        }

        /// <summary>
        /// Null and empty pass through unchanged. Anything else becomes Base64 of DPAPI output
        /// bound to the current Windows user, so another account cannot decrypt it.
        /// </summary>
        private static string ProtectPassword(string pwd)
        {
            if (string.IsNullOrEmpty(pwd))
            {
                return pwd;
            }
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(pwd), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Input that is not Base64, or that DPAPI cannot decrypt for this Windows user, comes back
        /// exactly as stored.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return stored;
            }
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }
    }
}

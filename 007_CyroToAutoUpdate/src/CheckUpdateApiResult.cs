/*
 * Deserialized update-check reply; VersionNum drops leading 'v' characters, so "v1.2.3" becomes
 * "1.2.3".
 */
using System;

namespace CyroTo.AutoUpdate
{
    public class CheckUpdateApiResult
    {
        public string Path { get; set; }
        public string Version { get; set; }

        public string Advice { get; set; }

        public string VersionNum => Version.TrimStart('v');
    }
}

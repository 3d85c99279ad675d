/*
 * Shared string keys for the UI: the default language, tree node ids, load modes, the switch names
 * that GlobalHelper tracks, and the dialog identifiers.
 */
namespace CyroTo.UI
{
    public static class GlobalConstant
    {
        public const string DEFAULT_LANG = "en";
        public const string ROOT_NODE_ID = "r";
        public const string REMOTE_GROUP_NODE_ID = "g_remote";
        public const string LOCAL_GROUP_NODE_ID = "g_local";
        public const string LOAD = "load";
        public const string LOAD_DEV = "load_Dev";

        public const string VS1_TRANS_SWITCH = "VS1_TRANS_SWITCH";
        public const string VS2_TRANS_SWITCH = "VS2_TRANS_SWITCH";
        public const string VPCAP_TRANS_SWITCH = "VPCAP_TRANS_SWITCH";
        public const string VUSB_TRANS_SWITCH = "VUSB_TRANS_SWITCH";
        public const string APP_ACTIVE = "APP_ACTIVE";
        public const string OFFLINE_MODE = "OFFLINE_MODE";

        public const string DIALOG1_SHOW = "DIALOG1_SHOW";
        public const string DIALOG2_SHOW = "DIALOG2_SHOW";
        public const string DIALOG3_SHOW = "DIALOG3_SHOW";
        public const string DIALOG4_SHOW = "DIALOG4_SHOW";
        public const string MESSAGEBOX = "MESSAGEBOX";

        /// <summary>
        /// Groups the four dialog identifiers so callers can pass or iterate them together, for
        /// example handing them all to one switch check.
        /// </summary>
        public static readonly string[] DIALOGs = new string[] { DIALOG1_SHOW, DIALOG2_SHOW, DIALOG3_SHOW, DIALOG4_SHOW };

        /// <summary>
        /// Template whose {token}, {devId} and {lang} placeholders the caller must replace before
        /// use.
        /// </summary>
        public const string THIRD_CLOUD_SETTING_URL = "https://mp.vendor.example/bundle?token={token}&devId={devId}&lang={lang}/#/bundleLoading";
    }
}

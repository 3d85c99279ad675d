/*
 * Each constant equals its own identifier through nameof. Code can therefore pass a
 * compile-checked key to resource lookups. Renaming a constant also changes the key it names, so
 * every language dictionary must be changed along with it.
 */
namespace CalleVia
{
    /// <summary>
    /// Keys of the app's string resources (Resources/Language/*.xaml); each value is its own name.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// A key string must match the x:Key entry in the language dictionaries character for
        /// character. A constant's name is the key itself, so it cannot be changed on its own, even
        /// where its spelling looks odd.
        /// </summary>
        public const string Main_Tab_Header_Cloud = nameof(Main_Tab_Header_Cloud);
        public const string Btn_Enable = nameof(Btn_Enable);
        public const string Btn_Disable = nameof(Btn_Disable);
        public const string Opc_Opend_Muti_Error = nameof(Opc_Opend_Muti_Error);
        public const string Opc_Start_Failed = nameof(Opc_Start_Failed);
        public const string Main_Left_Under_OPC_Net_Error = nameof(Main_Left_Under_OPC_Net_Error);
        public const string Status_Panel_NetworkType_Online = nameof(Status_Panel_NetworkType_Online);
        public const string Status_Panel_NetworkType_Offline = nameof(Status_Panel_NetworkType_Offline);
        public const string Request_TimeOut = nameof(Request_TimeOut);
        public const string Request_Error = nameof(Request_Error);
        public const string Login_Wrong_Ver_Code = nameof(Login_Wrong_Ver_Code);
        public const string Login_Wrong_Pass_Word = nameof(Login_Wrong_Pass_Word);
        public const string Login_Acount_Not_Exist = nameof(Login_Acount_Not_Exist);
        public const string Login_Acount_Phone_Number_Format_Error = nameof(Login_Acount_Phone_Number_Format_Error);
        public const string API_Token_Error = nameof(API_Token_Error);
        public const string Login_Acount_Email_Error = nameof(Login_Acount_Email_Error);
        public const string Login_Acount_Email_Format_Error = nameof(Login_Acount_Email_Format_Error);
        public const string Login_Captcha_Send_Error = nameof(Login_Captcha_Send_Error);
        public const string API_Error = nameof(API_Error);
    }
}

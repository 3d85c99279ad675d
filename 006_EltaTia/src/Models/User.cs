/*
 * Holds a user name, a password and a LoginType; it is marked [Serializable], and UserBinHelper
 * also writes it as JSON.
 */
using System;

namespace EltaTia.Models
{
    [Serializable]
    public class User
    {
        private string userName;

        public string Username
        {
            get { return userName; }
            set { userName = value; }
        }

        private string passWord;

        public string Password
        {
            get { return passWord; }
            set { passWord = value; }
        }

        public LoginType Type { get; set; }
    }
}

/*
 * Immutable bundle of user name, password and token, set once through the constructor and exposed
 * read-only.
 */
namespace EltaTia.Internals
{
    class StartLoginArg
    {
        public StartLoginArg(string username,string pwd,string token)
        {
            UserName = username;
            Pwd = pwd;
            Token = token;

        }
        public string UserName { get; }
        public string Pwd { get; }
        public string Token { get; }
    }
}

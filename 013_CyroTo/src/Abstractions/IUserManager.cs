/*
 * Holds the current logged-in user, with enums for how a user logged in and its lifecycle state.
 */
namespace CyroTo.Abstractions
{
    public interface IUserManager
    {
        ILoggedUser CurrentUser { get; }
        void AddLoggedUser(ILoggedUser user);
        void Logout();
    }

    public enum LoggedType
    {
        Cert,
        CloudConfiguration
    }

    public enum UserState
    {
        Inited,
        Active,
        Deactive
    }
}

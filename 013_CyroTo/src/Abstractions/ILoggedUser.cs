/*
 * Read-only view of the signed-in user: how they logged in, identity, token, contact details and
 * both password forms.
 */
namespace CyroTo.Abstractions
{
    public interface ILoggedUser
    {
        LoggedType LoggedType { get; }
        long Uid { get; }
        string Account { get; }
        string UToken { get; }
        string Tel { get; }
        string Email { get; }
        string Password { get; }
        string RawPassword { get; }
    }
}

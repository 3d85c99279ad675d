/*
 * Selects which of LoginHelper.LoginAsync's three login paths runs.
 */
namespace CyroTo.Authorization
{
    public enum LoginType
    {
        EmailOrPhone,
        Phone,
        UserName
    }
}

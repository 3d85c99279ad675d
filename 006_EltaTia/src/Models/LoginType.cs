/*
 * Login modes numbered from 1: UserPwd=1, PhoneEmail=2, PhoneVCode=3.
 */
namespace EltaTia.Models
{
    public enum LoginType
    {
        UserPwd = 1,
        PhoneEmail,
        PhoneVCode,
    }
}

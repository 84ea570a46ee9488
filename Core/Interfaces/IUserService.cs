/*
 * Declares checks of whether the current user is an admin or can elevate.
 */
namespace Core.Interfaces
{
    public interface IUserService
    {
        bool IsUserAdmin();

        bool CanNonAdminElevate();
    }
}

// Stand-in for Torrador.MDKM.Common's Windows network-share impersonation: runs the action as the current user.
namespace Torrador.MDKM.Common.Helper;

public static class ImpersonateUser
{
    public static Task Impersonate(string? domain, string userName, string password, Func<Task> action) => action();

    public static void UndoImpersonation()
    {
    }
}

// Stand-in for Torrador.MDKM.Common's Windows network-share impersonation: runs the action as the current user.
namespace Torrador.MDKM.Common.Helper;

public static class ImpersonateUser
{
    /// <summary>Runs the action; the stand-in opens the share as the current user, whatever user is given.</summary>
    public static Task Impersonate(string? domain, string userName, string password, Func<Task> action) => action();

    /// <summary>Ends the impersonation: nothing to end here.</summary>
    public static void UndoImpersonation()
    {
    }
}

// Stand-in for Torrador.MDKM.Common's pollyfill AsAsyncDisposable.
namespace Torrador.MDKM.Common.Helper;

public static class AsyncDisposableExtensions
{
    /// <summary>Hands the object out as itself and returns it for an await using.</summary>
    public static IAsyncDisposable AsAsyncDisposable<T>(this T disposable, out T value) where T : IAsyncDisposable
    {
        value = disposable;
        return disposable;
    }
}

// Stand-in for Torrador.MDKM.Common's pollyfill ArgumentNullException.
namespace Torrador.MDKM.Common.Extensions.Pollyfills;

public static class ArgumentNullException
{
    public static void ThrowIfNull(object? argument, string? paramName = null)
    {
        if (argument is null)
        {
            throw new System.ArgumentNullException(paramName);
        }
    }
}

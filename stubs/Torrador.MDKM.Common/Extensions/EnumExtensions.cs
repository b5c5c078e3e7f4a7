// Stand-in for Torrador.MDKM.Common's TryParseOwnValue.
namespace Torrador.MDKM.Common.Extensions;

public static class EnumExtensions
{
    /// <summary>Parses the string as a value of the enum.</summary>
    public static bool TryParseOwnValue<TEnum>(this string? value, bool ignoreCase, out TEnum result) where TEnum : struct, Enum =>
        Enum.TryParse(value, ignoreCase, out result) && Enum.IsDefined(result);
}

// Stand-in for Torrador.MDKM.Common's UnitTestDetector.
namespace Torrador.MDKM.Common.Helper;

public static class UnitTestDetector
{
    /// <summary>True when NUnit is loaded in this process.</summary>
    public static bool IsRunningFromNUnit { get; } =
        AppDomain.CurrentDomain.GetAssemblies().Any(a => a.FullName?.StartsWith("nunit.framework", StringComparison.OrdinalIgnoreCase) == true);
}

// Stand-in for Torrador.MDKM.Common's ProcessHelper.
using System.Diagnostics;

namespace Torrador.MDKM.Common.Helper;

public static class ProcessHelper
{
    /// <summary>Starts the program with the argument string and waits for it to end.</summary>
    public static void StartExecutable(string exePath, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(exePath, arguments) { UseShellExecute = false })
                            ?? throw new InvalidOperationException($"Unable to start {exePath}");
        process.WaitForExit();
    }
}

// Stand-in for Torrador.MDKM.Common's FileHelper.
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Torrador.MDKM.Common.Helper;

public static class FileHelper
{
    /// <summary>True when the path lies on a local drive, false for a network (UNC) path.</summary>
    public static bool IsLocalPath(string path) => !new Uri(Path.GetFullPath(path)).IsUnc;

    /// <summary>The file's MD5 as hex.</summary>
    public static string GetMD5FromFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(MD5.HashData(stream));
    }

    /// <summary>Creates the folder that the parts combine to.</summary>
    public static void CreateDirectory(ILogger logger, params string[] parts)
    {
        var path = Path.Combine(parts);
        logger.LogDebug("Create directory {Path}", path);
        Directory.CreateDirectory(path);
    }

    /// <summary>Moves the file into the folder under the new name and returns its new full path; a failure is logged, not thrown.</summary>
    public static Task<(string? FullFileName, bool Moved)> MoveFile(string file, string targetFolder, ILogger logger, bool overwrite, string newName)
    {
        var target = Path.GetFullPath(Path.Combine(targetFolder, newName));
        try
        {
            File.Move(file, target, overwrite);
            return Task.FromResult<(string?, bool)>((target, true));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to move {File} to {Target}", file, target);
            return Task.FromResult<(string?, bool)>((null, false));
        }
    }
}

/*
 * Checks the §21 import. Files in the source that match the include pattern move into a new folder
 * under the target's [Archiv], named with the tenant and the MD5 of their content in front. Each
 * is logged with that checksum, a program state is stored, and other files stay in the source.
 * Without the assistant program at its configured path, nothing moves and the error is logged.
 */
using System.Security.Cryptography;
using System.Text;
using Torrador.FileTransfer.Service.Backend.Processor._301;

namespace Torrador.FileTransfer.Service.Tests;

public class Import21Tests
{
    [Fact]
    public async Task Execute_archives_and_logs_the_matching_files_and_leaves_the_others_in_the_source()
    {
        using var tenant = Tenant("a.zip", "b.zip", "c.txt");

        await tenant.Create<Import21Processor>().Execute(null!, TestTenant.Name, CancellationToken.None);

        Assert.Equal(["c.txt"], Directory.GetFiles(tenant.Path("src")).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFiles(tenant.Path("target")));
        var archive = Assert.Single(Directory.GetDirectories(tenant.Path("target", "[Archiv]")));
        // Each file holds its own name, so a.zip becomes TestTenant_, the MD5 of the text a.zip,
        // an underscore and then a.zip.
        var expected = new[] { "a.zip", "b.zip" }.Select(n => $"{TestTenant.Name}_{Md5(n)}_{n}").Order().ToList();
        Assert.Equal(expected, Directory.GetFiles(archive).Select(Path.GetFileName).Order());
        using var db = tenant.Db();
        var logs = db.TMdkImportServiceLog.OrderBy(l => l.FilenameAfter).ToList();
        Assert.Equal(expected, logs.Select(l => l.FilenameAfter));
        // The last five characters of the archived name are the original name, which is also the
        // file's content. The checksum is therefore the MD5 of the content.
        Assert.All(logs, l => Assert.True(l is { Category: "§21", Status: 1 } && l.Filename == Path.Combine(archive, l.FilenameAfter!) && l.Checksum == Md5(l.FilenameAfter![^5..])));
        Assert.Single(db.tMdkProgramState, s => s.PropertieName == Import21Processor.StateName);
    }

    [Fact]
    public async Task Execute_without_the_assistant_program_moves_nothing_and_logs_the_error()
    {
        using var tenant = Tenant("a.zip");
        // Points the program path at a path that was never created.
        tenant["ImportService21:PathExe"] = tenant.Path("missing");

        var log = await ConsoleLog.Capture(() => tenant.Create<Import21Processor>().Execute(null!, TestTenant.Name, CancellationToken.None));

        Assert.Contains("3MMDKASSISTENT.EXE\" can not found", log);
        Assert.True(File.Exists(tenant.Path("src", "a.zip")));
        Assert.Empty(Directory.GetFiles(tenant.Path("target")));
    }

    // A tenant whose §21 source holds the files, each containing its own name.
    private static TestTenant Tenant(params string[] files)
    {
        var tenant = new TestTenant();
        tenant["ImportService21:Source"] = Directory.CreateDirectory(tenant.Path("src")).FullName;
        // The target is left uncreated, while the source is created so the files can be written
        // into it.
        tenant["ImportService21:Target"] = tenant.Path("target");
        tenant["ImportService21:IncludePattern"] = "*.zip";
        foreach (var file in files)
        {
            File.WriteAllText(tenant.Path("src", file), file);
        }

        return tenant;
    }

    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>Captures what the service's logger writes to the console.</summary>
internal static class ConsoleLog
{
    /// <summary>
    /// Swaps Console.Out for a StringWriter while the action runs. The finally restores the console
    /// even when the action throws, so later output goes to the real console again.
    /// </summary>
    public static async Task<string> Capture(Func<Task> action)
    {
        var console = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            await action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return writer.ToString();
    }
}

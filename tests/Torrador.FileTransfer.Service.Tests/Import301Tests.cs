/*
 * Checks the §301 import of EDIFACT interchanges. Hospital and insurer files are archived under
 * their own folders, each with its ANFM and MBEG messages stored in tMdkAnfmMbeg with the UNB
 * time, and a done log is written. The archive import reads already archived files once, and the
 * reader helpers are checked directly. Rows gives the stored messages as one comparable string.
 */
using System.Text;
using EdiFabric.Core.Model.Edi.Edifact;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Torrador.FileTransfer.Service.Backend.Processor._301;
using Torrador.FileTransfer.Service.Backend.Processor._301.Extensions;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;

namespace Torrador.FileTransfer.Service.Tests;

public class Import301Tests
{
    /// <summary>An interchange with an ANFM and an MBEG about the case; the reason uses the release character.</summary>
    internal static string Interchange(string caseNo, string time = "240315:0930") =>
        $"UNB+UNOC:3+260000001+101234567+{time}+7'\r\n{Message(1, "ANFM", caseNo)}{Message(2, "MBEG", caseNo)}UNZ+2+7'\r\n";

    /// <summary>
    /// In the TXT segment the question mark releases the colon, the plus and the apostrophe, so the
    /// stored reason reads Prüfung: Akte+Bericht'.
    /// </summary>
    internal static string Message(int reference, string type, string caseNo) =>
        $"UNH+{reference}+{type}:24:000:00'FKT+10+01+260000001+101234567'INV+A1+++++{caseNo}'TXT+Prüfung?: Akte?+Bericht?''UNT+5+{reference}'\r\n";

    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Latin-1 is used so that the ü is written as a single byte.
        File.WriteAllText(path, text, Encoding.Latin1);
    }

    private static string Rows(TestTenant tenant)
    {
        using var db = tenant.Db();
        return string.Join(", ", db.tMdkAnfmMbeg.OrderBy(r => r.FallNr).ThenBy(r => r.NachrTyp).Select(r => $"{r.FallNr} {r.NachrTyp} {r.ErstellDat:yyMMddHHmm}"));
    }

    [Fact]
    public async Task Import301_archives_KH_and_KK_files_with_their_messages_and_done_logs_once_and_never_the_excluded()
    {
        using var tenant = new TestTenant();
        tenant["ImportService301:SourceKH"] = tenant.Path("KH");
        tenant["ImportService301:SourceKK"] = tenant.Path("KK");
        tenant["ImportService301:Target"] = tenant.Path("Target");
        tenant["ImportService301:ExcludePattern"] = "*.tmp";
        Write(tenant.Path("KH", "KH1.301"), Interchange("F1"));
        Write(tenant.Path("KK", "KK1"), Interchange("F2", "240316:1000"));
        Write(tenant.Path("KH", "skip.tmp"), Interchange("F3"));

        // The second run must change nothing: the same single archive files, the same four rows
        // and still only two logs.
        for (var run = 0; run < 2; run++)
        {
            await tenant.Create<Import301Processor>().Execute(null!, TestTenant.Name, CancellationToken.None);

            // The archived name is $_$_, the tenant, the source name and the MD5 of the source
            // file's content.
            Assert.Equal($"$_$_TestTenant_KH1.301_{Md5(tenant.Path("KH", "KH1.301"))}", Path.GetFileName(Assert.Single(Directory.GetFiles(tenant.Path("Target", "[Archiv]")))));
            Assert.Equal($"$_$_TestTenant_KK1_{Md5(tenant.Path("KK", "KK1"))}", Path.GetFileName(Assert.Single(Directory.GetFiles(tenant.Path("Target", "[KK]", "[ArchivKK]")))));
            // skip.tmp matches the exclude pattern, so its case F3 never appears.
            Assert.Equal("F1 ANFM 2403150930, F1 MBEG 2403150930, F2 ANFM 2403161000, F2 MBEG 2403161000", Rows(tenant));
            using var db = tenant.Db();
            Assert.All(db.tMdkAnfmMbeg, r => Assert.Equal("Prüfung: Akte+Bericht'", r.Begruedung));
            Assert.Equal(["§301-KH KH1.301 1", "§301-KK KK1 1"], db.TMdkImportServiceLog.OrderBy(l => l.Id).Select(l => $"{l.Category} {l.Filename} {l.Status}").ToList());
        }
    }

    [Theory]
    [InlineData("password")]
    [InlineData("message table")]
    public async Task Import301_leaves_a_file_awaiting_import_when_the_program_gets_no_password_or_its_messages_are_not_stored(string fault)
    {
        using var tenant = new TestTenant();
        tenant["ImportService301:SourceKH"] = tenant.Path("KH");
        tenant["ImportService301:SourceKK"] = Directory.CreateDirectory(tenant.Path("KK")).FullName;
        tenant["ImportService301:Target"] = tenant.Path("Target");
        Write(tenant.Path("KH", "KH1.301"), Interchange("F1"));
        if (fault == "password")
        {
            // Replaces the empty password in the connection file with a value that is not
            // encrypted.
            File.WriteAllText(tenant.ConnectionFile, File.ReadAllText(tenant.ConnectionFile).Replace("\"Password\":\"\"", "\"Password\":\"not encrypted\""));
        }
        else
        {
            using var db = tenant.Db();
            db.Database.ExecuteSqlRaw("DROP TABLE tMdkAnfmMbeg");
        }

        await tenant.Create<Import301Processor>().Execute(null!, TestTenant.Name, CancellationToken.None);

        // Either fault leaves the file out of the archive, with one log at status 0.
        Assert.Empty(Directory.GetFiles(tenant.Path("Target", "[Archiv]")));
        using var check = tenant.Db();
        Assert.Equal(0, Assert.Single(check.TMdkImportServiceLog).Status);
    }

    [Fact]
    public async Task ImportArchiv_imports_the_archived_files_with_logs_and_state_and_then_stops()
    {
        using var tenant = new TestTenant();
        tenant["ImportService301:Target"] = tenant.Path("Target");
        // Archived names carry the $_$_ tenant prefix and a hash suffix. The logs show only the
        // middle part, such as A1.301.
        Write(tenant.Path("Target", "[Archiv]", "$_$_TestTenant_A1.301_ABC"), Interchange("F1"));
        Write(tenant.Path("Target", "[KK]", "[ArchivKK]", "$_$_TestTenant_K1_DEF"), Interchange("F2", "240316:1000"));

        await tenant.Create<ImportArchivProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);
        // Added after the first run. The absence of F3 below shows the archive import does not run
        // a second time.
        Write(tenant.Path("Target", "[Archiv]", "$_$_TestTenant_A2_GHI"), Interchange("F3"));
        await tenant.Create<ImportArchivProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);

        Assert.Equal("F1 ANFM 2403150930, F1 MBEG 2403150930, F2 ANFM 2403161000, F2 MBEG 2403161000", Rows(tenant));
        using var db = tenant.Db();
        // The logs use one category for the ANFM messages and one for the MBEG messages of each
        // file, giving four entries for two files.
        Assert.Equal(
            ["AnfmArchiv A1.301 1", "AnfmArchiv K1 1", "MbegArchiv A1.301 1", "MbegArchiv K1 1"],
            db.TMdkImportServiceLog.AsEnumerable().Select(l => $"{l.Category} {l.Filename} {l.Status}").Order().ToList());
        Assert.Contains(TestTenant.Name, Assert.Single(db.tMdkProgramState, s => s.PropertieName == "AnfmArchiv").Description);
    }

    [Fact]
    public async Task Reader_takes_each_interchange_and_the_message_type_and_the_import_falls_back_to_now_without_UNB()
    {
        using var tenant = new TestTenant();
        var helper = tenant.Services.GetRequiredService<MessageHelper301>();
        var two = tenant.Path("two.edi");
        Write(two, Interchange("F1") + Interchange("F2", "240316:1000"));
        // Two interchanges in one file give two UNB segments, each with its own date and time.
        Assert.Equal(["240315 0930", "240316 1000"], (await helper.ParseMessage<UNB>(two, NullLogger.Instance)).Select(u => $"{u.Date} {u.Time}"));
        var messages = await helper.ParseMessageAsync<MBEG>(two, NullLogger.Instance).ToListAsync();
        // Asking for MBEG skips the ANFM messages of both interchanges.
        Assert.Equal(["MBEG F1", "MBEG F2"], messages.Select(m => $"{m.GetType().Name} {m.INV.FallNr_06}"));
        // Month 13 is not a valid date, so no time results.
        Assert.Null(new UNB { Date = "241399", Time = "0930" }.GetMessageTime());

        var noUnb = tenant.Path("no-unb.edi");
        Write(noUnb, Message(1, "ANFM", "F9") + Message(2, "ANFM", string.Empty));
        // Without a UNB, FirstOrDefault gives null and GetMessageTime on it still gives null.
        Assert.Null((await helper.ParseMessage<UNB>(noUnb, NullLogger.Instance)).FirstOrDefault().GetMessageTime());
        var before = DateTime.Now;
        await using var db = tenant.Db();
        // Of the two ANFM messages, only the one with case F9 is stored, so the count is 1. The
        // creation time falls back to the current time.
        Assert.Equal(1, await tenant.Create<Import301Processor>().ImportAnfmOrMbegMessage<ANFM>(db, noUnb, NullLogger.Instance, null, CancellationToken.None));
        var row = Assert.Single(db.tMdkAnfmMbeg);
        Assert.Equal("F9", row.FallNr);
        Assert.InRange(row.ErstellDat!.Value, before, DateTime.Now);
    }

    private static string Md5(string file) => Backend.Processor._301.Helper.ImportServiceHelper.GetMd5OfFileContent(file);
}

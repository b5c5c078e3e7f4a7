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

    internal static string Message(int reference, string type, string caseNo) =>
        $"UNH+{reference}+{type}:24:000:00'FKT+10+01+260000001+101234567'INV+A1+++++{caseNo}'TXT+Prüfung?: Akte?+Bericht?''UNT+5+{reference}'\r\n";

    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, Encoding.Latin1);
    }

    private static string Rows(TestTenant tenant)
    {
        using var db = tenant.Db();
        return string.Join(", ", db.tMdkAnfmMbeg.OrderBy(r => r.Id).Select(r => $"{r.FallNr} {r.NachrTyp} {r.ErstellDat:yyMMddHHmm} {r.Begruedung}"));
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

        for (var run = 0; run < 2; run++)
        {
            await tenant.Create<Import301Processor>().Execute(null!, TestTenant.Name, CancellationToken.None);

            Assert.Equal($"$_$_TestTenant_KH1.301_{Md5(tenant.Path("KH", "KH1.301"))}", Path.GetFileName(Assert.Single(Directory.GetFiles(tenant.Path("Target", "[Archiv]")))));
            Assert.Equal($"$_$_TestTenant_KK1_{Md5(tenant.Path("KK", "KK1"))}", Path.GetFileName(Assert.Single(Directory.GetFiles(tenant.Path("Target", "[KK]", "[ArchivKK]")))));
            Assert.Equal(
                "F1 ANFM 2403150930 Prüfung: Akte+Bericht', F1 MBEG 2403150930 Prüfung: Akte+Bericht', F2 ANFM 2403161000 Prüfung: Akte+Bericht', F2 MBEG 2403161000 Prüfung: Akte+Bericht'",
                Rows(tenant));
            using var db = tenant.Db();
            Assert.Equal(["§301-KH KH1.301 1", "§301-KK KK1 1"], db.TMdkImportServiceLog.OrderBy(l => l.Id).Select(l => $"{l.Category} {l.Filename} {l.Status}").ToList());
        }
    }

    private static string Md5(string file) => Backend.Processor._301.Helper.ImportServiceHelper.GetMd5OfFileContent(file);
}

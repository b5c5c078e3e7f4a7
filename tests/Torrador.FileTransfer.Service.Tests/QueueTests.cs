/*
 * Tests for the INKA and MBEG queue path, each run against a temporary tenant with its own SQLite
 * database and settings. The requeuer test seeds header rows and a database version row and runs
 * the processor twice. It then parses the single queued message back to check its content. The
 * manager test has entries written to a folder and posted to a local HttpListener. The processor
 * test expects both queues untouched and no output folder created.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EdiFabric.Core.Model.Edi.Edifact;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Torrador.FileTransfer.Service.Backend.Processor;
using Torrador.FileTransfer.Service.Backend.Processor.Internal;
using Torrador.FileTransfer.Service.Backend.Processor._301;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Tests;

public class QueueTests
{
    private static KAIN_INKA_Kopf Head(int nachrNr, string type, int days) => new()
    {
        NachrNr = nachrNr, NachrTyp = type, ErstellDat = DateTime.Today.AddDays(days),
        IkAbsender = "260000001", IkEmpfaenger = "101234567", VersNr = "A1", FallNr = $"F{nachrNr}", Text = "Befund: folgt+Akte'?"
    };

    /// <summary>
    /// Runs once with the folder setting only and once with the SAP settings added, which change
    /// where the entry is sent.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task InkaRequeuer_queues_the_INKA_rows_since_the_2024_update_once(bool sap)
    {
        using var tenant = new TestTenant();
        tenant["ImportService301:Send"] = tenant.Path("Send");
        if (sap)
        {
            (tenant["SapConfig:Mode"], tenant["SapConfig:Tenant"], tenant["SapConfig:Institution"]) = ("On", "100", "KH1");
            (tenant["SapConfig:Username"], tenant["SapConfig:Password"], tenant["SapConfig:InkaEndpointUrl"]) = ("sap", "pw", "http://127.0.0.1/inka");
        }

        await using var db = tenant.Db();
        // The 2024 update took place ten days ago. Of the rows below, only row 1 is an INKA row
        // created after it: row 2 is older and row 3 is KAIN.
        db.tMdkDatabaseVersion.Add(new() { Major = 2024, UpdateDate = DateTime.Today.AddDays(-10) });
        db.KAIN_INKA_Kopf.AddRange(Head(1, "INKA", -5), Head(2, "INKA", -20), Head(3, "KAIN", -5));
        await db.SaveChangesAsync();

        // The second run follows a newly added INKA row dated today. The test still expects
        // exactly one entry, so that run must neither queue row 1 again nor add row 4.
        await tenant.Create<InkaRequeuerProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);
        db.KAIN_INKA_Kopf.Add(Head(4, "INKA", 0));
        await db.SaveChangesAsync();
        await tenant.Create<InkaRequeuerProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);

        var entry = Assert.Single(db.tMdkInkaQueue);
        Assert.Equal((1, "INKA_1.edi"), (entry.MessageId, entry.FileName));
        // With SAP on, the entry carries the endpoint, client, institution and credentials and no
        // folder. Without it, the entry carries the Send folder and the tenant name, and the rest
        // stay null.
        Assert.Equal(
            sap ? (null, "http://127.0.0.1/inka", "100", "KH1", "sap", "pw") : (tenant.Path("Send"), null, TestTenant.Name, null, null, null),
            (entry.OutputFolder, entry.Url, entry.Tenant, entry.Institution, entry.Username, entry.Password));
        Assert.Single(db.tMdkProgramState, s => s.PropertieName == "InkaRequeuerLastRun");

        var file = tenant.Path("inka.edi");
        // Latin1 writes the message to a file the same parser helper can read back.
        File.WriteAllText(file, entry.Message, Encoding.Latin1);
        var helper = tenant.Services.GetRequiredService<MessageHelper301>();
        var unb = Assert.Single(await helper.ParseMessage<UNB>(file, NullLogger.Instance));
        var inka = Assert.Single(await helper.ParseMessageAsync<INKA>(file, NullLogger.Instance).ToListAsync());
        Assert.Equal(("260000001", "101234567", "F1", "Befund: folgt+Akte'?"), (unb.Sender, unb.Receiver, inka.INV.FallNr_06, inka.TXT.Text_01));
        // UNT carries the segment count 5 and message reference 1. UNZ closes one message with the
        // same control reference as UNB.
        Assert.EndsWith($"UNT+5+1'UNZ+1+{unb.ControlReference}'", entry.Message);
    }

    [Fact]
    public async Task Queue_managers_write_folder_entries_and_post_url_entries_with_basic_credentials_counting_failures()
    {
        using var tenant = new TestTenant();
        var inkaManager = tenant.Services.GetRequiredService<IInkaQueueManager>();
        var mbegManager = tenant.Services.GetRequiredService<IMbegQueueManager>();
        var inka = new tMdkInkaQueue { Message = "INKA'", OutputFolder = tenant.Path("Send"), FileName = "inka.edi" };
        var mbeg = new tMdkMbegQueue { Message = "MBEG'", OutputFolder = tenant.Path("Send"), FileName = "mbeg.edi" };
        // Enqueue returns true once the message is written as FileName in OutputFolder, and the
        // file holds exactly the message text.
        Assert.True(await inkaManager.Enqueue(inka, TestTenant.Name));
        Assert.True(await mbegManager.Enqueue(mbeg));
        Assert.Equal(["INKA'", "MBEG'"], [File.ReadAllText(tenant.Path("Send", "inka.edi")), File.ReadAllText(tenant.Path("Send", "mbeg.edi"))]);
        Assert.True(inka.IsTransmitted == true && inka.TransmissionTime != null && mbeg.IsTransmitted == true && mbeg.TransmissionTime != null);

        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var sap = new tMdkInkaQueue { Message = "UNB'", Url = $"http://127.0.0.1:{port}/inka", Username = "sap", Password = "pw" };
        // Answer serves the one request that Enqueue sends, so the manager's call can complete.
        var (sent, authorization, body) = await Answer(listener, inkaManager.Enqueue(sap, TestTenant.Name), HttpStatusCode.OK);
        Assert.True(sent && sap.IsTransmitted == true);
        // The header is Basic followed by the Base64 of the UTF-8 bytes of "sap:pw".
        Assert.Equal(("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("sap:pw")), "UNB'"), (authorization, body));

        var refused = new tMdkInkaQueue { Message = "UNB'", Url = sap.Url };
        // A 500 answer makes Enqueue return false. It leaves IsTransmitted null and raises
        // RepetitionCount from 0 to 1.
        Assert.False((await Answer(listener, inkaManager.Enqueue(refused, TestTenant.Name), HttpStatusCode.InternalServerError)).Sent);
        Assert.Equal((null, 1), (refused.IsTransmitted, refused.RepetitionCount));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Queue_processors_stop_at_the_refused_licence_token_and_leave_their_queue(bool mbeg)
    {
        using var tenant = new TestTenant();
        await using var db = tenant.Db();
        // Both entries point at a Send folder that does not exist yet, so any write by a processor
        // would create it.
        db.tMdkInkaQueue.Add(new() { MessageId = 1, Message = "UNB'", OutputFolder = tenant.Path("Send"), FileName = "inka.edi" });
        db.tMdkMbegQueue.Add(new() { Message = "UNB'", OutputFolder = tenant.Path("Send"), FileName = "mbeg.edi" });
        await db.SaveChangesAsync();

        await (mbeg
            ? tenant.Create<MbegQueueProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None)
            : tenant.Create<InkaQueueProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None));

        var (inka, mbegEntry) = (Assert.Single(db.tMdkInkaQueue), Assert.Single(db.tMdkMbegQueue));
        // Neither entry may be marked transmitted or counted as failed, whichever processor ran.
        Assert.Equal((null, 0, null, 0), (inka.IsTransmitted, inka.RepetitionCount, mbegEntry.IsTransmitted, mbegEntry.RepetitionCount));
        Assert.False(Directory.Exists(tenant.Path("Send")));
    }

    /// <summary>
    /// Accepts one request, reads its body and answers with the given status. It awaits send only
    /// afterwards, because the send waits for this response. Authorization is null when the request
    /// has no such header.
    /// </summary>
    private static async Task<(bool Sent, string? Authorization, string Body)> Answer(HttpListener listener, Task<bool> send, HttpStatusCode status)
    {
        var context = await listener.GetContextAsync();
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = (int)status;
        context.Response.Close();
        return (await send, context.Request.Headers["Authorization"], body);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port. Disposing the listener frees that port
        // for the HttpListener.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}

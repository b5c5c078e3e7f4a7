/*
 * Checks the LE portal jobs against the stub portal folder. The processor stores the processes
 * found, downloads their documents and writes a state row for each process type per run. A
 * one-time group runs only once and must fail without recording itself when its run can't be
 * stored. MapQuery builds the search, TenantProcessor registers the jobs and the upload processor
 * delivers waiting documents.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Torrador.FileTransfer.Service.Backend.Processor;
using Torrador.FileTransfer.Service.Backend.Processor.LePortal;
using Torrador.FileTransfer.Service.Common.FileModels;
using Torrador.MDKM.Database.Tables;
using Torrador.MDKPortal.Helic.Models.Enums;

namespace Torrador.FileTransfer.Service.Tests;

public class LePortalTests
{
    /// <summary>
    /// The IK that Process writes into every process and Run searches with.
    /// </summary>
    private const string Ik = "260000001";

    [Fact]
    public async Task ProcessorStoresMatchingProcessesDownloadsTheirDocumentsAndRunsOneTimeGroupsOnce()
    {
        using var t = Tenant();
        Process(t, "A-1", "Anforderung", "gutachten.pdf", "brief.pdf");
        Process(t, "A-2", "Anforderung", "gutachten.pdf");
        Process(t, "E-1", "Emit", "emit.pdf");

        // With no PerformContext and no one-time flag, this is a plain recurring run.
        await Run(t, null, false);

        await using (var db = t.Db())
        {
            Assert.Equal(["A-1", "A-2"], db.tMdkLeProcess.Select(p => p.VorgangsId).OrderBy(id => id).ToArray());
            var states = db.tMdkLeProcessUpdateState.ToList();
            // Eight state rows are written. Only those for Anforderung count the two matching
            // processes.
            Assert.Equal(8, states.Count);
            Assert.All(states, s => Assert.Equal(s.VorgangsType == "Anforderung" ? 2 : 0, s.DataCount));
        }

        // Every stub document holds its own name, so its content shows which document was
        // downloaded.
        Assert.Equal("brief.pdf", File.ReadAllText(t.Path("le", "A-1", "brief.pdf")));
        Assert.True(File.Exists(t.Path("le", "A-2", "gutachten.pdf")));
        // E-1 is an Emit process, so the Anforderung search neither stores it nor fetches its
        // documents.
        Assert.False(Directory.Exists(t.Path("le", "E-1")));

        // The one-time runs need a PerformContext of a Hangfire job, built here on the current job
        // storage.
        var context = new PerformContext(JobStorage.Current, JobStorage.Current.GetConnection(),
            new BackgroundJob("job-1", Job.FromExpression(() => Console.WriteLine()), DateTime.UtcNow), new JobCancellationToken(false));
        await Run(t, context, true);
        Process(t, "A-3", "Anforderung");
        // The second one-time run of the group Once does nothing, so A-3 stays unstored and no
        // state rows are added.
        await Run(t, context, true);

        await using (var db = t.Db())
        {
            Assert.Single(db.tMdkProgramState, p => p.PropertieName == "Once");
            Assert.DoesNotContain(db.tMdkLeProcess, p => p.VorgangsId == "A-3");
            // The plain run and the first one-time run each write 8 rows, 16 in all.
            Assert.Equal(16, db.tMdkLeProcessUpdateState.Count());
        }
    }

    [Fact]
    public async Task OneTimeRunWhoseRunCannotBeStoredFailsAndStaysDue()
    {
        using var t = Tenant();
        Process(t, "A-1", "Anforderung");
        await using (var db = t.Db())
        {
            // Dropping the table makes writing the run's state rows fail.
            await db.Database.ExecuteSqlRawAsync("DROP TABLE tMdkLeProcessUpdateState");
        }

        var context = new PerformContext(JobStorage.Current, JobStorage.Current.GetConnection(),
            new BackgroundJob("job-1", Job.FromExpression(() => Console.WriteLine()), DateTime.UtcNow), new JobCancellationToken(false));
        await Assert.ThrowsAnyAsync<Exception>(() => Run(t, context, true));

        await using var check = t.Db();
        // No Once entry is written, so the one-time group is still due.
        Assert.Empty(check.tMdkProgramState);
    }

    [Fact]
    public async Task MapQueryTakesAddDaysBeforeSinceLastRunBeforeDateTime()
    {
        using var t = Tenant();
        var fixedDate = new DateTime(2024, 5, 6);
        var lastRun = new DateTime(2025, 1, 2, 3, 4, 5);
        await using (var db = t.Db())
        {
            // The later row has no data. UpdateBis below takes lastRun, not this row's time.
            db.tMdkLeProcessUpdateState.AddRange(
                new tMdkLeProcessUpdateState { VorgangsType = "Anforderung", UpdateTime = lastRun, DataCount = 5 },
                new tMdkLeProcessUpdateState { VorgangsType = "Anforderung", UpdateTime = lastRun.AddDays(1), DataCount = 0 });
            await db.SaveChangesAsync();
        }

        var processor = t.Create<LePortalProcessor>();
        var query = await processor.MapQuery(new LePortalSearchRequest
        {
            VorgangsTyp = "Anforderung", FallNr = "4711", Limit = 10,
            UpdateVonAddDays = -3, UpdateVonSinceLastRun = true, UpdateVonDateTime = fixedDate,
            UpdateBisSinceLastRun = true, UpdateBisDateTime = fixedDate,
            FristVonDateTime = fixedDate
        }, t.ConnectionString);

        Assert.Equal((ProcessType.Anforderung, "4711", 10), (query.VorgangsTyp, query.FallNr, query.Limit));
        // For the same field, AddDays wins over SinceLastRun and DateTime: today minus 3 days.
        Assert.Equal(DateTime.Today.AddDays(-3), query.UpdateVon);
        // Without AddDays, SinceLastRun wins over DateTime.
        Assert.Equal(lastRun, query.UpdateBis);
        // FristVon has only a DateTime, so it is taken as given, and ErstelltAmVon with nothing
        // set stays null.
        Assert.Equal(fixedDate, query.FristVon);
        Assert.Null(query.ErstelltAmVon);

        var first = await processor.MapQuery(new LePortalSearchRequest { VorgangsTyp = "Emit", GesperrtAmSinceLastRun = true }, t.ConnectionString);
        // No Emit run has been stored yet, so SinceLastRun starts at 1 January 2018.
        Assert.Equal(new DateTime(2018, 1, 1), first.GesperrtAm);
    }

    [Fact]
    public async Task TenantProcessorRegistersOneJobPerActiveGroupAndIkWithCredentials()
    {
        using var t = Tenant();
        // The second IK has no Helic credentials, so it gets no jobs.
        t["Tenants:1:Ik"] = "260000002";
        File.WriteAllText(t.Path("LePortalSearchRequests.xml"), $"""
            <LePortalSearchRequests>
              {Group("A", true)}{Group("B", true)}{Group("C", false)}
            </LePortalSearchRequests>
            """);
        var shipped = TenantProcessor.LePortalSearchRequestsXmlFilePath;
        // The static path is swapped to this test's file, and the finally puts it back for other
        // tests.
        TenantProcessor.LePortalSearchRequestsXmlFilePath = t.Path("LePortalSearchRequests.xml");
        try
        {
            using var processor = Program.StartTenantProcessor(t.Services);
            using var connection = JobStorage.Current.GetConnection();
            List<string> ids;
            // Waits up to 100 times 50 ms for the upload job, the sign that registration has
            // finished.
            for (var i = 0; !(ids = connection.GetRecurringJobs().Select(j => j.Id).ToList()).Contains("LePortalUploadProcessor_TestTenant") && i < 100; i++)
            {
                await Task.Delay(50);
            }

            // Job ids are made of the processor, tenant, IK and group. Inactive C and the IK
            // without credentials get none.
            Assert.Equal([$"LePortalProcessor_TestTenant_{Ik}_A", $"LePortalProcessor_TestTenant_{Ik}_B"],
                ids.Where(id => id.StartsWith("LePortalProcessor_")).Order().ToArray());
        }
        finally
        {
            TenantProcessor.LePortalSearchRequestsXmlFilePath = shipped;
        }
    }

    [Fact]
    public async Task UploadProcessorUploadsWaitingDocumentsAndMarksThem()
    {
        using var t = Tenant();
        // The stub refuses uploads to a process it doesn't know, so A-1 has to exist.
        Process(t, "A-1", "Anforderung");
        Directory.CreateDirectory(t.Path("out"));
        File.WriteAllText(t.Path("out", "antwort.pdf"), "antwort");
        await using (var db = t.Db())
        {
            db.tMdkLeDocumentUpload.Add(new tMdkLeDocumentUpload { VorgangsId = "A-1", FilePath = t.Path("out", "antwort.pdf") });
            await db.SaveChangesAsync();
        }

        await t.Create<LePortalUploadProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);

        // The stub portal keeps uploads under uploads, then the process id.
        Assert.Equal("antwort", File.ReadAllText(t.Path("portal", "uploads", "A-1", "antwort.pdf")));
        await using var check = t.Db();
        var upload = check.tMdkLeDocumentUpload.Single();
        Assert.True(upload.Uploaded);
        Assert.NotNull(upload.UploadDate);
    }

    /// <summary>A tenant whose first IK has portal credentials, with a portal folder and its LE document folder set.</summary>
    private static TestTenant Tenant()
    {
        var t = new TestTenant();
        // Sets the Helic API version V1 for the clients this tenant creates.
        t.Configuration["WorkerConfiguration:HelicVersion"] = "V1";
        t["Tenants:0:HelicClientId"] = "client";
        t["Tenants:0:HelicClientSecret"] = "secret";
        Directory.CreateDirectory(t.Path("portal"));
        using var db = t.Db();
        // LE documents are downloaded below this folder, one subfolder per process.
        db.tMdkLeConfig.Add(new tMdkLeConfig { DocumentFolder = t.Path("le") });
        db.SaveChanges();
        return t;
    }

    private static void Process(TestTenant t, string id, string type, params string[] documents)
    {
        // Writes a process to the stub portal, with each document beside it under the process id.
        File.WriteAllText(t.Path("portal", id + ".json"), $$"""{"VorgangsId":"{{id}}","VorgangsTyp":"{{type}}","IkNummer":"{{Ik}}"}""");
        Directory.CreateDirectory(t.Path("portal", id));
        foreach (var document in documents)
        {
            File.WriteAllText(t.Path("portal", id, document), document);
        }
    }

    /// <summary>
    /// Runs the processor as group Group with program state name Once, searching the IK for
    /// Anforderung processes.
    /// </summary>
    private static Task Run(TestTenant t, PerformContext? context, bool isOneTimeExecution) =>
        t.Create<LePortalProcessor>().Execute(context, nameof(LePortalProcessor), "Test", Ik, "Group", "Once", TestTenant.Name,
            [new LePortalSearchRequest { VorgangsTyp = "Anforderung" }], isOneTimeExecution, CancellationToken.None);

    /// <summary>
    /// Builds a search request group for Anforderung with an hourly cron expression.
    /// </summary>
    private static string Group(string name, bool active) =>
        $"<LePortalSearchRequestGroup><Name>{name}</Name><IsActive>{active.ToString().ToLower()}</IsActive><ExecutionInterval>0 * * * *</ExecutionInterval>" +
        "<LePortalSearchRequest><VorgangsTyp>Anforderung</VorgangsTyp></LePortalSearchRequest></LePortalSearchRequestGroup>";
}

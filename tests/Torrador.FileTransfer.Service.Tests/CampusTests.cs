/*
 * Runs the Campus licence job for the Global tenant. From the captured console log it checks that
 * the refused request is logged and that the stored licence state keeps its earlier value.
 */
using Torrador.FileTransfer.Service.Backend.Processor.Campus;
using Torrador.FileTransfer.Service.Common.Services;

namespace Torrador.FileTransfer.Service.Tests;

public class CampusTests
{
    [Fact]
    public async Task License_job_logs_the_refusal_and_keeps_the_program_state()
    {
        using var tenant = new TestTenant();
        using (var db = tenant.Db())
        {
            // Seeds the state that the refusal must leave as it is.
            db.tMdkProgramState.Add(new() { PropertieName = MdmCampusLicenseService.StateName, StateValue = "before" });
            db.SaveChanges();
        }

        var log = await ConsoleLog.Capture(() => tenant.Create<MdmCampusLicenseProcessor>().Execute(null!, "Global", CancellationToken.None));

        Assert.Contains("refused the licence request", log);
        using var after = tenant.Db();
        Assert.Equal("before", Assert.Single(after.tMdkProgramState).StateValue);
    }
}

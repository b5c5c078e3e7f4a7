/*
 * Checks the Amondis import against a folder of semicolon-separated files. Each file's rows go to
 * tMdkAmondisImport, a read file is marked with a $ before its extension, and each complaint gets
 * the sum of its invoices' latest amounts. The second test shows that a file stays unmarked while
 * its tenant's database can't be reached, so a later run still imports it.
 */
using System.Text.Json;
using Torrador.FileTransfer.Service.Backend.Processor.Amondis;

namespace Torrador.FileTransfer.Service.Tests;

public class AmondisTests
{
    [Fact]
    public async Task Execute_imports_each_row_once_marks_the_files_and_sums_each_invoices_latest_amount_onto_the_complaints()
    {
        using var tenant = new TestTenant();
        var folder = Directory.CreateDirectory(tenant.Path("amondis")).FullName;
        tenant["Amondis:ImportPath"] = folder;
        // Creation times order the files, old.csv in January before new.csv in February, so R1's
        // 30.5 supersedes its 10. The empty row is skipped, and the quoted fields keep the
        // semicolon in R;3.
        var old = Write("old.csv", new DateTime(2024, 1, 10), "C1;R1;10", "", "C1;R2;20", "\"C2\";\"R;3\";7");
        Write("new.csv", new DateTime(2024, 2, 10), $"C1;R1;{30.5m}");
        // This file is already marked with $, so its R9 row must never be imported.
        Write("done$.csv", new DateTime(2024, 3, 10), "C1;R9;99");
        using (var db = tenant.Db())
        {
            // C3 has no invoice rows, so its 5 has to survive both runs.
            db.tMdkComplaint.AddRange(new() { CaseIdHospital = "C1" }, new() { CaseIdHospital = "C2" }, new() { CaseIdHospital = "C3", OutstandingAmount = 5 });
            db.SaveChanges();
        }

        await tenant.Create<AmondisProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);
        // Rewrites old.csv from the marked copy without its header, which Write adds again. The
        // second run must not import these rows twice.
        Write("old.csv", new DateTime(2024, 1, 10), File.ReadAllLines(old.Replace("old", "old$"))[1..]); // delivered again
        await tenant.Create<AmondisProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);

        Assert.Equal(["done$.csv", "new$.csv", "old$.csv"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Contains("C1;R9;99", File.ReadAllText(Path.Combine(folder, "done$.csv")));
        using var after = tenant.Db();
        // The amounts are formatted in the current culture, so a decimal comma is turned into a
        // point before comparing.
        Assert.Equal(["C1 R1 10", "C1 R1 30.5", "C1 R2 20", "C2 R;3 7"],
            after.tMdkAmondisImport.AsEnumerable().Select(i => $"{i.CaseIdHospital} {i.InvoiceNumber} {i.OutstandingAmount:0.##}".Replace(',', '.')).Order());
        // C1 gets R1's latest 30.5 plus R2's 20, which is 50.5. C2 gets 7, and C3 keeps its 5.
        Assert.Equal([50.5m, 7m, 5m], after.tMdkComplaint.OrderBy(c => c.CaseIdHospital).AsEnumerable().Select(c => c.OutstandingAmount));

        string Write(string name, DateTime created, params string[] rows)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllLines(path, ["CaseIdHospital;InvoiceNumber;OutstandingAmount", .. rows]);
            File.SetCreationTime(path, created);
            return path;
        }
    }

    [Fact]
    public async Task Execute_keeps_a_file_unmarked_while_the_database_is_unreachable()
    {
        using var tenant = new TestTenant();
        var folder = Directory.CreateDirectory(tenant.Path("amondis")).FullName;
        tenant["Amondis:ImportPath"] = folder;
        File.WriteAllLines(Path.Combine(folder, "new.csv"), ["CaseIdHospital;InvoiceNumber;OutstandingAmount", "C1;R1;10"]);
        var connections = File.ReadAllText(tenant.ConnectionFile);
        // Points the tenant's database at its root folder, which is not a database, so opening it
        // fails.
        File.WriteAllText(tenant.ConnectionFile, JsonSerializer.Serialize(new[] { new { TestTenant.Name, Database = tenant.Root } })); // a folder, no database

        await tenant.Create<AmondisProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);
        Assert.Equal(["new.csv"], Directory.GetFiles(folder).Select(Path.GetFileName));

        File.WriteAllText(tenant.ConnectionFile, connections);
        await tenant.Create<AmondisProcessor>().Execute(null!, TestTenant.Name, CancellationToken.None);
        Assert.Equal(["new$.csv"], Directory.GetFiles(folder).Select(Path.GetFileName));
        using var db = tenant.Db();
        Assert.Equal("C1", Assert.Single(db.tMdkAmondisImport).CaseIdHospital);
    }
}

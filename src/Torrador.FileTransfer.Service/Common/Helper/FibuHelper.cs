using Microsoft.EntityFrameworkCore;
using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service.Common.Helper;

/// <summary>
/// Bookkeeping (FIBU) figures of the MDKM cases.
/// </summary>
public static class FibuHelper
{
    /// <summary>
    /// Writes onto each case's complaints the sum of its invoices' outstanding amounts, each from the invoice's latest Amondis import.
    /// </summary>
    /// <param name="db">The tenant's database.</param>
    /// <param name="caseIds">The hospital case numbers to update.</param>
    public static async Task CalculateOutstandingAmountForComplaint(MDKMAppDbContext db, IEnumerable<string?> caseIds)
    {
        var ids = caseIds.Where(id => id != null).Distinct().ToList();
        var imports = await db.tMdkAmondisImport.Where(i => ids.Contains(i.CaseIdHospital)).ToListAsync().ConfigureAwait(false);
        var amounts = imports
            .GroupBy(i => (i.CaseIdHospital, i.InvoiceNumber))
            .Select(invoice => invoice.OrderByDescending(i => i.CreationDate).ThenByDescending(i => i.Id).First())
            .GroupBy(i => i.CaseIdHospital!)
            .ToDictionary(c => c.Key, c => c.Sum(i => i.OutstandingAmount));

        foreach (var complaint in await db.tMdkComplaint.Where(c => ids.Contains(c.CaseIdHospital)).ToListAsync().ConfigureAwait(false))
        {
            complaint.OutstandingAmount = amounts.GetValueOrDefault(complaint.CaseIdHospital!);
        }

        await db.SaveChangesAsync().ConfigureAwait(false);
    }
}

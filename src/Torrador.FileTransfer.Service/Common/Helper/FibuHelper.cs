using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service.Common.Helper;

public static class FibuHelper
{
    public static Task CalculateOutstandingAmountForComplaint(MDKMAppDbContext db, IEnumerable<string?> caseIds) => throw new NotImplementedException();
}

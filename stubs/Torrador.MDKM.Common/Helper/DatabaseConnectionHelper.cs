// Stand-in for Torrador.MDKM.Common's DatabaseConnectionHelper: the tenant database is a SQLite file (the connection's Database).
using Torrador.MDKM.Common.Config;

namespace Torrador.MDKM.Common.Helper;

public static class DatabaseConnectionHelper
{
    public static string BuildConnectionString(Connection? connection) =>
        string.IsNullOrEmpty(connection?.Database) ? string.Empty : $"Data Source={connection.Database}";
}

// Stand-in for SoftCircuits.CsvParser.
namespace SoftCircuits.CsvParser;

public enum EmptyLineBehavior
{
    Ignore
}

public class CsvSettings
{
    public char ColumnDelimiter { get; set; } = ',';
    public EmptyLineBehavior EmptyLineBehavior { get; set; }
}

public class CsvReader<T> : IDisposable where T : class, new()
{
    public CsvReader(Stream stream, bool detectEncodingFromByteOrderMarks, CsvSettings settings) => throw new NotImplementedException();

    public void ReadHeaders(bool mapColumnsToProperties) => throw new NotImplementedException();

    public bool Read(out T? item) => throw new NotImplementedException();

    public void Dispose()
    {
    }
}

// Stand-in for SoftCircuits.CsvParser: reads CSV records into objects of T, header names mapped onto T's properties.
using System.Globalization;
using System.Reflection;
using System.Text;

namespace SoftCircuits.CsvParser;

/// <summary>What the reader does with an empty line.</summary>
public enum EmptyLineBehavior
{
    /// <summary>An empty line is a record without columns.</summary>
    NoColumns,

    /// <summary>Empty lines are skipped.</summary>
    Ignore
}

/// <summary>The reader's settings.</summary>
public class CsvSettings
{
    /// <summary>The character between two columns.</summary>
    public char ColumnDelimiter { get; set; } = ',';

    /// <summary>What the reader does with an empty line.</summary>
    public EmptyLineBehavior EmptyLineBehavior { get; set; }
}

/// <summary>Reads CSV records into objects of T.</summary>
public class CsvReader<T> : IDisposable where T : class, new()
{
    private readonly StreamReader _reader;
    private readonly CsvSettings _settings;
    private PropertyInfo?[] _columns = typeof(T).GetProperties().Where(p => p.CanWrite).ToArray();

    /// <summary>Reads from the stream, its encoding taken from a byte order mark when asked (UTF-8 otherwise).</summary>
    public CsvReader(Stream stream, bool detectEncodingFromByteOrderMarks, CsvSettings settings)
    {
        _reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks);
        _settings = settings;
    }

    /// <summary>Reads the header row; when asked, its names (case ignored) map the columns onto T's properties.</summary>
    public void ReadHeaders(bool mapColumnsToProperties)
    {
        var headers = ReadRecord();
        if (mapColumnsToProperties && headers != null)
        {
            var properties = _columns.ToDictionary(p => p!.Name, StringComparer.OrdinalIgnoreCase);
            _columns = headers.Select(h => properties.GetValueOrDefault(h.Trim())).ToArray();
        }
    }

    /// <summary>Reads the next record into a new T, converting its values with the current culture; false at the end.</summary>
    public bool Read(out T? item)
    {
        List<string>? values;
        do
        {
            values = ReadRecord();
        }
        while (values is { Count: 0 } && _settings.EmptyLineBehavior == EmptyLineBehavior.Ignore);

        item = values == null ? null : new T();
        for (var i = 0; item != null && i < Math.Min(values!.Count, _columns.Length); i++)
        {
            if (_columns[i] is { } property)
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(item, values[i].Length == 0 && type != typeof(string)
                    ? null
                    : Convert.ChangeType(values[i], type, CultureInfo.CurrentCulture));
            }
        }

        return item != null;
    }

    /// <summary>Closes the reader and its stream.</summary>
    public void Dispose()
    {
        _reader.Dispose();
        GC.SuppressFinalize(this);
    }

    // One record: its values (quotes honoured, "" inside quotes is a quote); none for an empty line; null at the end.
    private List<string>? ReadRecord()
    {
        if (_reader.Peek() < 0)
        {
            return null;
        }

        var values = new List<string>();
        var value = new StringBuilder();
        bool quoted = false, empty = true;
        for (var c = _reader.Read(); c >= 0; c = _reader.Read())
        {
            if (quoted && c == '"' && _reader.Peek() == '"')
            {
                value.Append((char)_reader.Read());
            }
            else if (c == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && c is '\r' or '\n')
            {
                if (c == '\r' && _reader.Peek() == '\n')
                {
                    _reader.Read();
                }

                break;
            }
            else if (!quoted && c == _settings.ColumnDelimiter)
            {
                values.Add(value.ToString());
                value.Clear();
            }
            else
            {
                value.Append((char)c);
            }

            empty = false;
        }

        if (!empty)
        {
            values.Add(value.ToString());
        }

        return values;
    }
}

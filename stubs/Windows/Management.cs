// Stand-in for System.Management (WMI), which only Windows has: just the members LordeLio calls.
// It answers the WQL the project sends (a column list or *, FROM one class, WHERE with =, <> and
// IS NOT NULL joined by AND) from the JSON file named by LORDELIO_WMI_DATA, laid out as
// namespace -> class -> rows of properties (strings, numbers, booleans, arrays). A namespace or
// class the file lacks throws, as WMI does.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public class EnumerationOptions
{
    public bool ReturnImmediately { get; set; }
    public bool Rewindable { get; set; }
    public TimeSpan Timeout { get; set; }
}

public class ObjectQuery(string queryString)
{
    public string QueryString { get; } = queryString;
}

public class ManagementScope(string path)
{
    internal JsonElement Classes { get; private set; }

    /// <summary>Opens the data file and finds the namespace that the path names after \\.\.</summary>
    public void Connect()
    {
        var file = Environment.GetEnvironmentVariable("LORDELIO_WMI_DATA");
        if (string.IsNullOrWhiteSpace(file)) throw new InvalidOperationException("No WMI data file is set (LORDELIO_WMI_DATA).");
        var name = path.StartsWith(@"\\.\", StringComparison.Ordinal) ? path[4..] : path;
        using var document = JsonDocument.Parse(File.ReadAllText(file));
        Classes = Find(document.RootElement, name, "namespace").Clone();
    }

    internal static JsonElement Find(JsonElement parent, string name, string kind)
        => parent.EnumerateObject().FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: not JsonValueKind.Undefined } found
            ? found.Value
            : throw new InvalidOperationException($"Invalid {kind}: {name}");
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly ManagementScope scope;
    private readonly ObjectQuery query;

    /// <summary>The options' timeout has nothing to wait for here: the data file answers at once.</summary>
    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
    {
        this.scope = scope;
        this.query = query;
    }

    public ManagementObjectCollection Get()
    {
        var parsed = Regex.Match(query.QueryString, @"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!parsed.Success) throw new InvalidOperationException($"Invalid query: {query.QueryString}");
        var rows = ManagementScope.Find(scope.Classes, parsed.Groups["class"].Value, "class").EnumerateArray()
            .Select(row => row.EnumerateObject().ToDictionary(property => property.Name, property => Convert(property.Value), StringComparer.OrdinalIgnoreCase));
        var conditions = parsed.Groups["where"].Success
            ? Regex.Split(parsed.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(Condition).ToArray()
            : [];
        var columns = parsed.Groups["columns"].Value.Trim() == "*"
            ? null
            : parsed.Groups["columns"].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return new ManagementObjectCollection(rows
            .Where(row => conditions.All(condition => condition(row)))
            .Select(row => new ManagementBaseObject(columns is null
                ? row.Select(item => new PropertyData(item.Key, item.Value)).ToList()
                : columns.Select(column => new PropertyData(column, row.GetValueOrDefault(column))).ToList()))
            .ToList());
    }

    /// <summary>One WHERE term: Name IS NOT NULL, or Name = / &lt;&gt; a quoted text, number or TRUE/FALSE.</summary>
    private static Func<Dictionary<string, object?>, bool> Condition(string term)
    {
        var notNull = Regex.Match(term, @"^\s*(?<name>\w+)\s+IS\s+NOT\s+NULL\s*$", RegexOptions.IgnoreCase);
        if (notNull.Success) return row => row.GetValueOrDefault(notNull.Groups["name"].Value) is not null;
        var compare = Regex.Match(term, @"^\s*(?<name>\w+)\s*(?<op>=|<>)\s*(?:'(?<text>[^']*)'|(?<word>[^\s']+))\s*$");
        if (!compare.Success) throw new InvalidOperationException($"Invalid query term: {term}");
        var expected = compare.Groups["text"].Success ? compare.Groups["text"].Value : compare.Groups["word"].Value;
        var equal = compare.Groups["op"].Value == "=";
        // As in WQL, a null property satisfies neither = nor <>.
        return row => row.GetValueOrDefault(compare.Groups["name"].Value) is { } value
            && string.Equals(value is bool flag ? (flag ? "TRUE" : "FALSE") : System.Convert.ToString(value, CultureInfo.InvariantCulture),
                expected, StringComparison.OrdinalIgnoreCase) == equal;
    }

    private static object? Convert(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out var whole) ? whole : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array when value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String)
            => value.EnumerateArray().Select(item => item.GetString()!).ToArray(),
        JsonValueKind.Array => value.EnumerateArray().Select(Convert).ToArray(),
        JsonValueKind.Null => null,
        _ => throw new InvalidOperationException($"WMI data holds no {value.ValueKind} values.")
    };

    public void Dispose()
    {
    }
}

public class ManagementObjectCollection(List<ManagementBaseObject> items) : IEnumerable<ManagementBaseObject>, IDisposable
{
    public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

public class ManagementBaseObject(List<PropertyData> properties) : IDisposable
{
    public PropertyDataCollection Properties { get; } = new(properties);

    public void Dispose()
    {
    }
}

public class PropertyDataCollection(List<PropertyData> properties) : IEnumerable
{
    public IEnumerator GetEnumerator() => properties.GetEnumerator();
}

public class PropertyData(string name, object? value)
{
    public string Name { get; } = name;
    public object? Value { get; } = value;
}

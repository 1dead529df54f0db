using System.Collections;

namespace RensaZa.Utils.Api;

/// <summary>
/// Name/value pairs of a URL query; ToString gives them escaped and joined, e.g. "a=1&amp;b=x%20y".
/// </summary>
public class Query : IEnumerable<(string Key, string Value)>
{
    private readonly List<(string Key, string Value)> _items = new();

    public void Add((string Key, string Value) item) => _items.Add(item);

    public IEnumerator<(string Key, string Value)> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() =>
        string.Join("&", _items.Select(i => $"{Uri.EscapeDataString(i.Key)}={Uri.EscapeDataString(i.Value ?? "")}"));
}

// Stands in for Vintage Story's API (Vintagestory.API.Datastructures): tree attributes, the way a world's
// configuration is kept.
using System.Collections;

namespace Vintagestory.API.Datastructures;

/// <summary>One value of a tree, which writes itself.</summary>
public interface IAttribute
{
    /// <summary>What kind of value this is, written before its bytes.</summary>
    int GetAttributeId();

    void ToBytes(BinaryWriter stream);

    object GetValue();
}

/// <summary>Named attributes, nested.</summary>
public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
{
    int Count { get; }

    IAttribute? this[string key] { get; set; }

    /// <summary>The string under the key, or the default when there is none.</summary>
    string? GetString(string key, string? defaultValue = null);

    void SetString(string key, string value);
}

public sealed class StringAttribute(string value) : IAttribute
{
    public string Value { get; set; } = value;

    public int GetAttributeId() => 5;

    public void ToBytes(BinaryWriter stream) => stream.Write(Value ?? "");

    public object GetValue() => Value;
}

public sealed class TreeAttribute : ITreeAttribute
{
    private readonly Dictionary<string, IAttribute> attributes = new(StringComparer.Ordinal);

    public int Count => attributes.Count;

    public IAttribute? this[string key]
    {
        get => attributes.GetValueOrDefault(key);
        set
        {
            if (value == null) attributes.Remove(key);
            else attributes[key] = value;
        }
    }

    public string? GetString(string key, string? defaultValue = null)
        => attributes.GetValueOrDefault(key) is StringAttribute text ? text.Value : defaultValue;

    public void SetString(string key, string value) => attributes[key] = new StringAttribute(value);

    public int GetAttributeId() => 6;

    /// <summary>The count, then each key and its value, in the order they were set.</summary>
    public void ToBytes(BinaryWriter stream)
    {
        stream.Write(attributes.Count);
        foreach (var (key, value) in attributes)
        {
            stream.Write(key);
            stream.Write(value.GetAttributeId());
            value.ToBytes(stream);
        }
    }

    public object GetValue() => this;

    public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/*
 * Holds a string-keyed bag of JSON values, persisted as one indented JSON object whose values
 * property holds the entries. Typed getters return null when a key is missing or holds another
 * JSON type. Setters replace any earlier value. SmartParse turns typed-in text into a typed node,
 * and Load and Save round-trip the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Robo.Models;

internal class Store
{
    public Dictionary<string, JsonNode?> values { get; set; } = new();

    /// <summary>
    /// Returns null for a missing key, a JSON null, or a value of another type such as a number.
    /// </summary>
    public string? GetString(string key)
    {
        if (!values.TryGetValue(key, out var val)) return null;
        if (val is JsonValue jv && jv.TryGetValue(out string? s)) return s;
        return null;
    }

    public bool? GetBool(string key)
    {
        if (!values.TryGetValue(key, out var val)) return null;
        if (val is JsonValue jv && jv.TryGetValue(out bool b)) return b;
        return null;
    }

    public int? GetInt(string key)
    {
        if (!values.TryGetValue(key, out var val)) return null;
        if (val is JsonValue jv && jv.TryGetValue(out int i)) return i;
        return null;
    }

    public double? GetDouble(string key)
    {
        if (!values.TryGetValue(key, out var val)) return null;
        if (val is JsonValue jv && jv.TryGetValue(out double d)) return d;
        return null;
    }

    /// Display-formatted value for any key (used in lists/menus).
    public string? GetDisplayString(string key)
    {
        if (!values.TryGetValue(key, out var val) || val == null) return null;
        // Strings come back without quotes. Numbers and booleans come back as their JSON text,
        // such as 42 or true, and objects or arrays as compact JSON.
        if (val is JsonValue jv)
        {
            if (jv.TryGetValue(out string? s)) return s;
            return jv.ToJsonString();
        }
        return val.ToJsonString();
    }

    public bool ContainsKey(string key) => values.ContainsKey(key);

    public void SetString(string key, string val) => values[key] = JsonValue.Create(val);
    public void SetBool(string key, bool val) => values[key] = JsonValue.Create(val);
    public void SetInt(string key, int val) => values[key] = JsonValue.Create(val);
    public void SetDouble(string key, double val) => values[key] = JsonValue.Create(val);
    public void Remove(string key) => values.Remove(key);
    public IEnumerable<string> Keys => values.Keys;

    public static Store Load(string path)
    {
        // A missing, unreadable or malformed file yields an empty store, so the next Save
        // overwrites whatever was there.
        try
        {
            if (!File.Exists(path)) return new Store();
            return JsonSerializer.Deserialize<Store>(File.ReadAllText(path), _opts) ?? new Store();
        }
        catch
        {
            return new Store();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(this, _opts);
        File.WriteAllText(path, json);
    }

    /// Auto-detect JSON type from a raw string value.
    public static JsonNode? SmartParse(string value)
    {
        // Checks run in the order bool, int, double, string. "TRUE" gives true and "42" gives int
        // 42. "3000000000" overflows int and becomes a double. "1,000" stays a string because
        // neither number parse allows thousands separators.
        if (value.Equals("true", StringComparison.OrdinalIgnoreCase))  return JsonValue.Create(true);
        if (value.Equals("false", StringComparison.OrdinalIgnoreCase)) return JsonValue.Create(false);
        if (int.TryParse(value, out int i))                            return JsonValue.Create(i);
        if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double d))
            return JsonValue.Create(d);
        return JsonValue.Create(value);
    }

    /// <summary>
    /// No naming policy is set, so the file's key keeps the C# spelling "values".
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new() { WriteIndented = true };
}

/*
 * Loads one settings object, once and at construction, from Settings/<name>.json beside the
 * executing assembly, reading public fields and case-insensitive names, with enums written as
 * strings. A missing file, a null result or any read or parse exception leaves Value as the
 * fallback; an exception is also logged as a warning.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solrelix.ItemMarker.Framework;

internal sealed class CustomSetting<T>
{
    public CustomSetting(string name, T fallback)
    {
        string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                                   "Settings",
                                   name + ".json");

        try
        {
            JsonSerializerOptions options = new()
            {
                IncludeFields = true,
                PropertyNameCaseInsensitive = true
            };
            options.Converters.Add(new JsonStringEnumConverter());

            Value = File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), options) : fallback;
            if (Value is null) Value = fallback;
        }
        catch (Exception exception)
        {
            Logs.LogWarning($"Invalid settings file {name}.json; using defaults: {exception.Message}");
            Value = fallback;
        }
    }

    public T Value { get; }
}

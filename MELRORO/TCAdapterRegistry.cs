/*
 * Builds a catalogue of adapter types, once and lazily, from the concrete TCAdapterBaseSettings
 * subclasses in this assembly, and converts their settings between JSON and objects. Discovery
 * instantiates each settings class to learn its AdapterType. It then collects a property schema by
 * reflection, plus an icon, a markdown text and feature flags from embedded resources found by a
 * folder-and-name convention. Name lookup, deserialization and default-settings creation all go
 * through that catalogue, so a type dropped during discovery is unknown to all three. Before
 * deserializing, the JSON is rewritten so that values under CLR property names also reach
 * JsonPropertyName aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using System.IO;

namespace MELRORO;

public static class TCAdapterRegistry
{
    /// <summary>
    /// Case-insensitive matching lets a key like "apiurl" bind to a property ApiUrl. Only
    /// DeserializeSettings uses these options; SerializeSettings builds its own.
    /// </summary>
    private static readonly JsonSerializerOptions AdapterSettingsJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new EmptyStringToFalseBooleanConverter() }
    };

    /// <summary>
    /// Lazy runs DiscoverAdapterTypes at most once, on the first lookup. In its default
    /// thread-safety mode, concurrent first callers wait for that single run.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TCAdapterTypeInfo>> _adapterTypes = new(DiscoverAdapterTypes);

    public static IReadOnlyList<TCAdapterTypeInfo> GetAvailableAdapterTypes()
    {
        return _adapterTypes.Value;
    }

    public static TCAdapterTypeInfo? GetAdapterType(string typeName)
    {
        // Compares the adapter class name case-insensitively, so "foo" finds "Foo". If two entries
        // share a name, the one discovered first wins.
        return _adapterTypes.Value.FirstOrDefault(t => t.TypeName.Equals(typeName, StringComparison.OrdinalIgnoreCase));
    }

    public static TCAdapterBaseSettings DeserializeSettings(string adapterTypeName, string jsonSettings)
    {
        var typeInfo = GetAdapterType(adapterTypeName);
        if (typeInfo == null)
        {
            throw new ArgumentException($"Unknown adapter type: {adapterTypeName}", nameof(adapterTypeName));
        }

        var normalizedJson = NormalizeSettingsJsonAliases(jsonSettings, typeInfo.SettingsType);
        var result = JsonSerializer.Deserialize(normalizedJson, typeInfo.SettingsType, AdapterSettingsJsonOptions);
        // Deserialize returns null for the JSON literal null, and this check turns that into
        // InvalidOperationException. Malformed JSON has already thrown JsonException in the
        // normalizing step.
        if (result is not TCAdapterBaseSettings settings)
        {
            throw new InvalidOperationException($"Failed to deserialize settings for adapter type: {adapterTypeName}");
        }

        return settings;
    }

    private static string NormalizeSettingsJsonAliases(string jsonSettings, Type settingsType)
    {
        // Blank input becomes an empty object, so the settings class defaults apply instead of a
        // parse error.
        if (string.IsNullOrWhiteSpace(jsonSettings))
        {
            return "{}";
        }

        using var document = JsonDocument.Parse(jsonSettings);
        // Arrays, strings and other non-object roots pass through unchanged, and the deserializer
        // decides what to do with them.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return jsonSettings;
        }

        // This map answers case-insensitively whether a key is present when aliases are checked
        // below. When keys are duplicated, only the first value is kept.
        var rootProperties = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!rootProperties.ContainsKey(property.Name))
            {
                rootProperties[property.Name] = property.Value;
            }
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // Every original property is copied first, unchanged and in order, so all input keys
            // survive; aliases are only ever appended after them.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                writer.WritePropertyName(property.Name);
                property.Value.WriteTo(writer);
            }

            var property_info_list = settingsType
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite);

            foreach (var property in property_info_list)
            {
                var jsonName = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name;
                // A property needs no alias if it has no attribute, or if its attribute repeats
                // the CLR name exactly.
                if (string.IsNullOrWhiteSpace(jsonName) || string.Equals(jsonName, property.Name, StringComparison.Ordinal))
                {
                    continue;
                }

                // An alias already in the JSON, in any casing, wins over the CLR-named value and
                // is not written again.
                if (rootProperties.ContainsKey(jsonName))
                {
                    continue;
                }

                if (!rootProperties.TryGetValue(property.Name, out var propertyValue))
                {
                    continue;
                }

                writer.WritePropertyName(jsonName);
                propertyValue.WriteTo(writer);
                // Take a property ApiUrl marked "api_url": the input {"apiurl":"x"} becomes
                // {"apiurl":"x","api_url":"x"}. Recording the alias here stops a second property
                // with the same attribute name from writing it twice.
                rootProperties[jsonName] = propertyValue;
            }

            writer.WriteEndObject();
        }

        // The writer's using block has ended by this point, so its buffered output is flushed into
        // the stream before ToArray reads it.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string SerializeSettings(TCAdapterBaseSettings settings)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = false,
            Converters = { new EmptyStringToFalseBooleanConverter() }
        };

        // Serializing with the runtime type writes the subclass properties, not just the base
        // ones. No alias step is needed, because the serializer itself writes JsonPropertyName
        // names.
        return JsonSerializer.Serialize(settings, settings.GetType(), options);
    }

    public static TCAdapterBaseSettings CreateDefaultSettings(string adapterTypeName)
    {
        var typeInfo = GetAdapterType(adapterTypeName);
        if (typeInfo == null)
        {
            throw new ArgumentException($"Unknown adapter type: {adapterTypeName}", nameof(adapterTypeName));
        }

        // This needs a parameterless constructor, or Activator throws MissingMethodException.
        // Discovery already created this type the same way, so any catalogued type has one.
        var instance = Activator.CreateInstance(typeInfo.SettingsType) as TCAdapterBaseSettings;
        if (instance == null)
        {
            throw new InvalidOperationException($"Failed to create settings instance for adapter type: {adapterTypeName}");
        }

        return instance;
    }

    private static string LoadEmbeddedResource(string resourceName)
    {
        using var stream = typeof(TCAdapterRegistry).Assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            // A missing resource yields an empty string rather than an exception. Callers treat
            // empty as not found and fall back.
            return string.Empty;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string GetAdapterFolderName(string adapterTypeName)
    {
        // Removes "TCAdapter" wherever it occurs, then maps the rest to its folder under Modules.
        // For example, "TCAdapterArkTrader" becomes "ArkTrader" and then "ARK". Names not listed
        // use the stripped name as the folder.
        var cleanName = adapterTypeName.Replace("TCAdapter", "");
        return cleanName switch
        {
            "ArkTrader" => "ARK",
            "T4" => "T4",
            "T5" => "T5",
            "HFFast" => "HFFast",
            "RenlaZo" => "RenlaZo",
            "HFTShareware" => "HFTShareware",
            "Ctrader" => "Ctrader",
            "ArkCentral" => "ARKCentral",
            "Simulation" => "Simulation",
            "HFTBridgeFIX" => "HFTBridgeFIX",
            _ => cleanName
        };
    }

    private static string GetAdapterSvgContent(string adapterTypeName)
    {
        var folderName = GetAdapterFolderName(adapterTypeName);
        // Embedded resource names use dots for folders, so an icon lives at
        // MELRORO.Modules.<folder>.Assets.<AdapterTypeName>.svg.
        var resourceName = $"MELRORO.Modules.{folderName}.Assets.{adapterTypeName}.svg";
        var content = LoadEmbeddedResource(resourceName);
        
        // An adapter without its own icon gets the shared ITCAdapter.svg; if that is also missing,
        // the result is empty.
        if (string.IsNullOrEmpty(content))
        {
            return LoadEmbeddedResource("MELRORO.ITCAdapter.svg");
        }
        
        return content;
    }

    private static string GetAdapterMdContent(string adapterTypeName)
    {
        var folderName = GetAdapterFolderName(adapterTypeName);
        var resourceName = $"MELRORO.Modules.{folderName}.Assets.{adapterTypeName}.md";
        var content = LoadEmbeddedResource(resourceName);
        
        // Same fallback as the icon, using the shared ITCAdapter.md.
        if (string.IsNullOrEmpty(content))
        {
            return LoadEmbeddedResource("MELRORO.ITCAdapter.md");
        }
        
        return content;
    }

    private static TCAdapterFeatureFlags GetAdapterFeatureFlags(string adapterTypeName)
    {
        var folderName = GetAdapterFolderName(adapterTypeName);
        var jsonResourceName = $"MELRORO.Modules.{folderName}.Assets.{adapterTypeName}.json";
        var jsonContent = LoadEmbeddedResource(jsonResourceName);

        if (!string.IsNullOrEmpty(jsonContent))
        {
            var json = JsonSerializer.Deserialize<JsonElement>(jsonContent);
            // Invalid JSON or a missing featureFlags object throws here. DiscoverAdapterTypes
            // catches that and drops the whole adapter type, not just its flags.
            var flags = json.GetProperty("featureFlags");

            // The nine values are passed by position, so this order must match the
            // TCAdapterFeatureFlags constructor.
            return new TCAdapterFeatureFlags(
                GetBoolFromElement(flags, "enabledAccountBase"),
                GetBoolFromElement(flags, "enabledSymbolInfoBase"),
                GetBoolFromElement(flags, "enabledQuoteBase"),
                GetBoolFromElement(flags, "enabledOHLCVBase"),
                GetBoolFromElement(flags, "enabledTradesBase"),
                GetBoolFromElement(flags, "enabledTradesHistoryBase"),
                GetBoolFromElement(flags, "enabledOrdersBase"),
                GetBoolFromElement(flags, "enabledServersBase"),
                GetBoolFromElement(flags, "enabledOrderBookBase")
            );
        }

        // Without a JSON resource, every feature reads as disabled.
        return new TCAdapterFeatureFlags(false, false, false, false, false, false, false, false, false);
    }

    /// <summary>
    /// Only JSON true, or a string that bool.TryParse reads as true, gives true. So "True" counts,
    /// while "yes", 1, null and a missing property all give false.
    /// </summary>
    private static bool GetBoolFromElement(JsonElement flags, string propertyName)
    {
        if (!flags.TryGetProperty(propertyName, out var prop))
        {
            return false;
        }

        if (prop.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (prop.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        if (prop.ValueKind == JsonValueKind.String)
        {
            var value = prop.GetString();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return bool.TryParse(value, out var parsed) && parsed;
        }

        return false;
    }

    private static IReadOnlyList<TCAdapterTypeInfo> DiscoverAdapterTypes()
    {
        var result = new List<TCAdapterTypeInfo>();

        // Only non-abstract classes that derive from TCAdapterBaseSettings count. Adapter classes
        // are reached through each settings instance's AdapterType.
        var settingsTypes = typeof(TCAdapterRegistry).Assembly
            .GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(TCAdapterBaseSettings).IsAssignableFrom(t) && t != typeof(TCAdapterBaseSettings));

        foreach (var settingsType in settingsTypes)
        {
            // Each settings class needs a parameterless constructor. Any exception from it, from
            // resource loading or from schema extraction is swallowed by the catch below, and the
            // type is left out.
            try
            {
                var instance = Activator.CreateInstance(settingsType) as TCAdapterBaseSettings;
                var adapterType = instance?.AdapterType;

                // A settings class whose AdapterType is null is left out in the same way.
                if (adapterType == null)
                {
                    continue;
                }

                var propertySchemaList = ExtractPropertySchemas(settingsType);
                var svgContent = GetAdapterSvgContent(adapterType.Name);
                var mdContent = GetAdapterMdContent(adapterType.Name);
                var featureFlags = GetAdapterFeatureFlags(adapterType.Name);
                
                // TypeName is the adapter class name, not the settings class name. GetAdapterType
                // and the resource lookups all key on it.
                var typeInfo = new TCAdapterTypeInfo(
                    TypeName: adapterType.Name,
                    DisplayName: GetDisplayName(adapterType.Name),
                    SettingsTypeName: settingsType.Name,
                    SettingsType: settingsType,
                    Properties: propertySchemaList,
                    SvgIconContent: svgContent,
                    MdContent: mdContent,
                    FeatureFlags: featureFlags);

                result.Add(typeInfo);
            }
            catch
            {
                // Eat exception, do not register
            }
        }

        return result.AsReadOnly();
    }

    private static IReadOnlyList<TCAdapterPropertySchema> ExtractPropertySchemas(Type settingsType)
    {
        var result = new List<TCAdapterPropertySchema>();
        // A fresh instance supplies each property's default value, as set by the constructor and
        // initializers.
        var instance = Activator.CreateInstance(settingsType);

        // Keeps public read/write instance properties, minus AdapterType and the names
        // IsInheritedFromBase reports.
        var properties = settingsType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite)
            .Where(p => !IsInheritedFromBase(p))
            .Where(p => p.Name != "AdapterType");

        foreach (var prop in properties)
        {
            var currentValue = instance != null ? prop.GetValue(instance) : null;
            // Sensitivity is decided by the name alone: Password, Secret or Token anywhere, or Key
            // unless it is part of SymbolKey. So "PrivateKey" and "Keyword" are sensitive, and
            // "SymbolKeyMap" is not.
            var isSecret = prop.Name.Contains("Password", StringComparison.OrdinalIgnoreCase)
                || prop.Name.Contains("Secret", StringComparison.OrdinalIgnoreCase)
                || prop.Name.Contains("Token", StringComparison.OrdinalIgnoreCase)
                || (prop.Name.Contains("Key", StringComparison.OrdinalIgnoreCase) && !prop.Name.Contains("SymbolKey", StringComparison.OrdinalIgnoreCase));

            result.Add(new TCAdapterPropertySchema(
                Name: prop.Name,
                DisplayName: GetDisplayName(prop.Name),
                PropertyType: GetPropertyTypeName(prop.PropertyType),
                IsRequired: !IsNullableType(prop.PropertyType) && prop.PropertyType != typeof(string),
                DefaultValue: currentValue,
                IsSensitive: isSecret));
        }

        // Sorting by ordinal name puts uppercase letters before lowercase and makes the order
        // independent of reflection order.
        return result.OrderBy(x => x.Name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Matches by name only, not by declaring type. ID and the two auto-reconnect settings stay in
    /// the schema. The log switches and AdapterType are removed, even when a subclass declares a
    /// property with one of those names.
    /// </summary>
    private static bool IsInheritedFromBase(PropertyInfo prop)
    {
        var baseSettingsProps = new[] { "ID", "AutoReconnectEnabled", "AutoReconnectSecInterval" };
        if (baseSettingsProps.Contains(prop.Name))
        {
            return false;
        }

        var baseProps = new[]
        {
            "LogDebugEnabled", "LogInfoEnabled", "LogWarnEnabled", "LogErrorEnabled",
            "LogFatalEnabled", "LogCachedEntries", "AdapterType"
        };

        return baseProps.Contains(prop.Name);
    }

    /// <summary>
    /// Both adapter class names and settings property names pass through here. "TCAdapter" and
    /// "Settings" are stripped anywhere in the name, then a fixed label is used or the camel case
    /// is split. So a property "ProxySettingsPath" becomes "Proxy Path".
    /// </summary>
    private static string GetDisplayName(string name)
    {
        var cleanName = name.Replace("TCAdapter", "").Replace("Settings", "");
        
        return cleanName switch
        {
            "T4" => "MT4 Adapter",
            "T5" => "MT5 Adapter",
            "HFFast" => "HFFast Feed",
            "RenlaZo" => "HFT Feed",
            "HFTShareware" => "HFT Shareware",
            "Ctrader" => "cTrader FIX",
            "CtraderRaw" => "cTrader FIX",
            "ArkTrader" => "Ark Trader",
            "ArkCentral" => "Ark Central",
            "Simulation" => "Simulation",
            _ => InsertSpaces(cleanName)
        };
    }

    /// <summary>
    /// A space goes before each uppercase letter that follows a non-uppercase one. Runs of capitals
    /// stay together and digits count as non-uppercase, so "ApiURLPath" gives "Api URLPath" and
    /// "Port2Enabled" gives "Port2 Enabled".
    /// </summary>
    private static string InsertSpaces(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var result = new StringBuilder();
        result.Append(text[0]);
        for (int i = 1; i < text.Length; i++)
        {
            if (char.IsUpper(text[i]) && !char.IsUpper(text[i - 1]))
            {
                result.Append(' ');
            }
            result.Append(text[i]);
        }
        return result.ToString();
    }

    private static string GetPropertyTypeName(Type type)
    {
        if (type == typeof(string)) return "string";
        if (type == typeof(int) || type == typeof(int?)) return "int";
        if (type == typeof(long) || type == typeof(long?)) return "long";
        if (type == typeof(double) || type == typeof(double?)) return "double";
        if (type == typeof(bool) || type == typeof(bool?)) return "bool";
        if (type == typeof(DateTime) || type == typeof(DateTime?)) return "datetime";
        // Other types fall back to the lowercased CLR name: decimal gives "decimal", and a
        // nullable enum gives "nullable`1".
        return type.Name.ToLowerInvariant();
    }

    /// <summary>
    /// True for Nullable&lt;T&gt; and for every reference type, so only plain value types count as
    /// non-nullable.
    /// </summary>
    private static bool IsNullableType(Type type) => Nullable.GetUnderlyingType(type) != null || !type.IsValueType;
}

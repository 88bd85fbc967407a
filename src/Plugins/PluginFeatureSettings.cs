/*
 * Keeps one plugin's switches as two ordinally sorted sets of names: capabilities switched off and
 * hooks unsubscribed. Instances are immutable; WithFeature, WithHook and Normalized return new
 * settings, storing names in their wire form, while FromJson reads the off and hooksOff arrays as
 * stored. ToJson writes only non-empty arrays, so the default round-trips as {}. Hook delivery
 * needs the Hooks capability on, the event declared in the manifest and no unsubscription.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClashClient.Plugins;

/// <summary>
/// 用户对一个插件的功能开关：关掉了哪些能力、退订了哪些钩子。默认全开，只记和默认不同的部分，
/// 全是默认值时序列化成 "{}"（PluginStateStore 据此不留记录）。
/// </summary>
public sealed class PluginFeatureSettings
{
    private readonly SortedSet<string> _featuresOff;
    private readonly SortedSet<string> _hooksOff;

    /// <summary>
    /// SortedSet drops duplicates, so turning a name off twice stores it once, and keeps the order
    /// ToJson relies on for stable text.
    /// </summary>
    private PluginFeatureSettings(IEnumerable<string> featuresOff, IEnumerable<string> hooksOff)
    {
        _featuresOff = new SortedSet<string>(featuresOff, StringComparer.Ordinal);
        _hooksOff = new SortedSet<string>(hooksOff, StringComparer.Ordinal);
    }

    public static PluginFeatureSettings Default { get; } = new([], []);

    /// <summary>读存下来的 JSON；空的、坏的一律按默认。</summary>
    public static PluginFeatureSettings FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Default;
        }
        try
        {
            // A non-object root, or non-string array entries, are ignored rather than failing;
            // names are kept as read without validation.
            return JsonNode.Parse(json) is JsonObject root ? new(ReadNames(root["off"]), ReadNames(root["hooksOff"])) : Default;
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    /// <summary>Keys and names are written in sorted order, so equal settings give equal text.</summary>
    public string ToJson()
    {
        var root = new JsonObject();
        if (_featuresOff.Count > 0)
        {
            root["off"] = new JsonArray(_featuresOff.Select(name => (JsonNode?)name).ToArray());
        }
        if (_hooksOff.Count > 0)
        {
            root["hooksOff"] = new JsonArray(_hooksOff.Select(name => (JsonNode?)name).ToArray());
        }
        return root.ToJsonString();
    }

    /// <summary>
    /// A capability is on unless its wire name is in the off set, so Default reports every
    /// capability on.
    /// </summary>
    public bool IsEnabled(PluginCapability capability) => !_featuresOff.Contains(PluginCapabilityNames.ToWire(capability));

    /// <summary>钩子能力开着、清单声明过这个事件、用户没退订，三样都满足才投递。</summary>
    public bool IsHookEnabled(string hookWireName, PluginManifest manifest)
        => IsEnabled(PluginCapability.Hooks)
            && PluginHookNames.TryParse(hookWireName, out var hook)
            && Declares(manifest, hook)
            && !_hooksOff.Contains(PluginHookNames.ToWire(hook));

    /// <summary>认不出的能力名原样返回，不记。</summary>
    public PluginFeatureSettings WithFeature(string capabilityWireName, bool enabled)
        => PluginCapabilityNames.TryResolve(capabilityWireName, out var capability)
            ? new(Toggle(_featuresOff, PluginCapabilityNames.ToWire(capability), !enabled), _hooksOff)
            : this;

    /// <summary>清单没声明的钩子不记。</summary>
    public PluginFeatureSettings WithHook(string hookWireName, bool enabled, PluginManifest manifest)
        => PluginHookNames.TryParse(hookWireName, out var hook) && Declares(manifest, hook)
            ? new(_featuresOff, Toggle(_hooksOff, PluginHookNames.ToWire(hook), !enabled))
            : this;

    /// <summary>钩子记录只留清单声明过的（清单更新后删掉的事件跟着清掉）。</summary>
    public PluginFeatureSettings Normalized(PluginManifest manifest)
        => new(_featuresOff, _hooksOff.Where(name => PluginHookNames.TryParse(name, out var hook) && Declares(manifest, hook)));

    /// <summary>
    /// Compares parsed events rather than raw strings; manifest entries that fail to parse never
    /// match.
    /// </summary>
    private static bool Declares(PluginManifest manifest, PluginHookEvent hook)
        => manifest.Hooks.Any(raw => PluginHookNames.TryParse(raw, out var declared) && declared == hook);

    /// <summary>
    /// Returns a lazy sequence the constructor copies into a fresh set; adding a name already
    /// present is harmless because the set collapses it.
    /// </summary>
    private static IEnumerable<string> Toggle(IEnumerable<string> names, string name, bool add)
        => add ? names.Append(name) : names.Where(existing => existing != name);

    private static IEnumerable<string> ReadNames(JsonNode? node)
        => node is JsonArray array
            ? array.Select(item => item is JsonValue value && value.TryGetValue(out string? text) ? text : null).OfType<string>()
            : [];
}

/*
 * Holds one plugin's user grant as an immutable value: an access level plus a sorted list of
 * permission names in wire form. WithLevel, WithPermission and Normalized each return a new
 * instance through the private constructor, so every list passes through NormalizeDeclared and the
 * ordinal sort. FromJson and ToJson convert the grant to and from JSON. ToJson leaves out an
 * Isolated level and an empty list. FromJson turns each missing or non-string part into Isolated
 * or nothing, and turns blank, non-object or unparsable text into Default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClashClient.Plugins;

/// <summary>
/// 用户给一个插件的授权：信任档位和已放开的安全权限（wire 写法）。不可变；默认是隔离、什么都不放。
/// </summary>
public sealed class PluginGrant
{
    /// <summary>
    /// Every factory below goes through this constructor, so every instance's list is normalized
    /// and sorted no matter where it came from.
    /// </summary>
    private PluginGrant(PluginAccessLevel level, IEnumerable<string> permissions)
    {
        Level = level;
        // NormalizeDeclared drops unknown names and repeats; sorting keeps ToJson deterministic.
        Permissions = PluginPermissions.NormalizeDeclared(permissions).Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// One shared instance; FromJson returns this same object for blank, non-object or unparsable
    /// input.
    /// </summary>
    public static PluginGrant Default { get; } = new(PluginAccessLevel.Isolated, []);

    public PluginAccessLevel Level { get; }

    /// <summary>已放开的权限，wire 写法，按字母排好。</summary>
    public IReadOnlyList<string> Permissions { get; }

    /// <summary>
    /// Permissions stores wire strings rather than enum values, so the enum is converted first and
    /// matched with ordinal string equality.
    /// </summary>
    public bool Allows(PluginPermission permission) => Permissions.Contains(PluginPermissions.ToWire(permission));

    public PluginGrant WithLevel(PluginAccessLevel level) => new(level, Permissions);

    public PluginGrant WithPermission(PluginPermission permission, bool granted)
    {
        var wire = PluginPermissions.ToWire(permission);
        // Granting appends the wire name and leaves sorting to the constructor; revoking filters
        // out every copy of that name.
        return new(Level, granted ? Permissions.Append(wire) : Permissions.Where(name => name != wire));
    }

    /// <summary>只留清单声明过的权限。</summary>
    public PluginGrant Normalized(IEnumerable<string> declaredPermissions)
    {
        var declared = PluginPermissions.NormalizeDeclared(declaredPermissions);
        // The level is kept, so a plugin whose manifest no longer declares a permission loses that
        // grant but keeps its trust level.
        return new(Level, Permissions.Where(declared.Contains));
    }

    /// <summary>空的、坏的一律按默认。</summary>
    public static PluginGrant FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Default;
        }
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                return Default;
            }
            // A missing level, or one that is a number, boolean or object rather than a string,
            // reads as Isolated.
            var level = root["level"] is JsonValue value && value.TryGetValue(out string? wire)
                ? PluginAccessLevels.FromWireOrIsolated(wire)
                : PluginAccessLevel.Isolated;
            // Non-string items become null and OfType drops them: ["a", 1, null] keeps only "a". A
            // permissions value that is not an array gives an empty list.
            var permissions = root["permissions"] is JsonArray array
                ? array.Select(item => item is JsonValue v && v.TryGetValue(out string? text) ? text : null).OfType<string>()
                : [];
            return new(level, permissions);
        }
        catch (JsonException)
        {
            // Only syntax errors reach this point; well-formed JSON with an unexpected shape is
            // handled by the checks above.
            return Default;
        }
    }

    /// <summary>Only non-default parts are written, so the default grant is "{}".</summary>
    public string ToJson()
    {
        var root = new JsonObject();
        if (Level != PluginAccessLevel.Isolated)
        {
            root["level"] = PluginAccessLevels.ToWire(Level);
        }
        if (Permissions.Count > 0)
        {
            // Each name is cast to JsonNode? so the implicit string conversion applies and the
            // array constructor receives a JsonNode?[].
            root["permissions"] = new JsonArray(Permissions.Select(name => (JsonNode?)name).ToArray());
        }
        return root.ToJsonString();
    }
}

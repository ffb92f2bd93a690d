/*
 * Classifies each entity property as recorded, ignored or masked, and turns values into bounded
 * strings for the log. The constructor compiles the options into anchored glob regexes held in
 * _compiled. The entity and property lookups memoize their answers in two concurrent dictionaries,
 * and every property lookup first resolves the entity's name through the entity cache. When the
 * options change, a new compiled set replaces the old one and both caches are emptied, so later
 * lookups are computed against the new patterns.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog.EntityFrameworkCore;

/// <summary>
/// Decides, once per entity and property, whether a value is recorded, ignored or masked, and formats values.
/// Decisions are cached: a bulk import exercises a handful of distinct properties and tens of thousands of instances.
/// </summary>
internal sealed class AuditRules
{
    public enum Rule { Record, Ignore, Mask }

    // The security baseline.
    private const string DefaultMasks =
        "*Password*,*Secret*,SecurityStamp,*Hash,*Salt*,*PrivateKey*,*Ciphertext*,*Encrypted*,WrappedKey,AuthenticatorKey,RecoveryCode*,"
        + "*ApiKey*,AccessToken,RefreshToken,IdToken";

    /// <summary>
    /// Unlike the default masks, these two are always ignored; Compile adds them whatever the
    /// options say.
    /// </summary>
    private const string DefaultIgnored = "ConcurrencyStamp,RowVersion";
    /// <summary>
    /// Compile appends these after the configured names and drops duplicates, so configured names
    /// come first in NameProperties order.
    /// </summary>
    private const string DefaultNames = "UserName,Name,DisplayName,ClientName,ClientId,Email,Title,Code";

    // camelCase so a recorded object stays readable in whatever camelCase API consumes it.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IOptionsMonitor<AuditLogOptions> _options;
    /// <summary>
    /// Replaced as a whole on options change; each lookup copies it into a local so one decision
    /// uses a single pattern set.
    /// </summary>
    private Compiled _compiled;

    /// <summary>
    /// Keyed by entity name, not type, so two entity types resolving to the same name share
    /// property decisions.
    /// </summary>
    private readonly ConcurrentDictionary<(string Entity, string Property), Rule> _properties = new();
    private readonly ConcurrentDictionary<IReadOnlyEntityType, (bool Ignored, string Name, IReadOnlyList<string> NameProperties)> _entities = new();

    public AuditRules(IOptionsMonitor<AuditLogOptions> options)
    {
        _options = options;
        _compiled = Compile(options.CurrentValue);

        options.OnChange(o => { _compiled = Compile(o); _properties.Clear(); _entities.Clear(); });
    }

    public DataChangeAuditOptions Options => _options.CurrentValue.DataChanges;

    public bool IsIgnored(IReadOnlyEntityType type) => Entity(type).Ignored;

    public string EntityName(IReadOnlyEntityType type) => Entity(type).Name;

    public IReadOnlyList<string> NameProperties(IReadOnlyEntityType type) => Entity(type).NameProperties;

    public Rule For(IReadOnlyEntityType type, string property)
    {
        var entityName = Entity(type).Name;
        return _properties.GetOrAdd((entityName, property), key =>
        {
            var compiled = _compiled;
            // Ignore wins over Mask: a property matched by both lists is left out rather than
            // masked.
            if (Matches(compiled.Ignored, key.Entity, key.Property)) return Rule.Ignore;
            return !Matches(compiled.Masked, key.Entity, key.Property) ? Rule.Record : Rule.Mask;
        });
    }

    /// <summary>
    /// Dates go out in the round-trip ("O") format; text longer than the configured maximum is cut off.
    /// </summary>
    public string? Format(object? value)
    {
        if (value is null) return null;
        // Checked before the switch, where byte[] would otherwise reach the IEnumerable branch; a
        // 16-byte array becomes "<16 bytes>".
        if (value is byte[] bytes) return $"<{bytes.Length} bytes>";

        // Order matters: string precedes IEnumerable, and DateTime and Enum precede IFormattable,
        // which both also implement.
        var text = value switch
        {
            string s => s,
            DateTime d => d.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false", // not the backing bit's 1/0
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            System.Collections.IEnumerable sequence => TrySerialize(sequence),
            _ => value.ToString(),
        };

        if (text is null) return null;

        // The floor means a configured maximum of 5 still allows 20 characters; a 30-character
        // text comes out as its first 20 plus "…".
        var max = Math.Max(20, Options.MaxValueLength);
        return text.Length <= max ? text : string.Concat(text.AsSpan(0, max), "…");
    }

    private (bool Ignored, string Name, IReadOnlyList<string> NameProperties) Entity(IReadOnlyEntityType type) =>
        _entities.GetOrAdd(type, static (t, self) =>
        {
            // Shared-type entities all have the same CLR type, so their short name is what tells
            // them apart.
            var name = t.HasSharedClrType ? t.ShortName() : t.ClrType.Name;
            var compiled = self._compiled;
            var table = t.GetTableName();

            // An entity pattern is tried against the short name, the full CLR type name and the
            // table name; any single match ignores the entity.
            var ignored = compiled.IgnoredEntities.Any(p =>
                p.IsMatch(name) || p.IsMatch(t.ClrType.FullName ?? "") || (table is not null && p.IsMatch(table)));

            // Only names the entity actually has as a non-foreign-key string property are kept.
            var names = compiled.NameProperties
                .Where(n => t.FindProperty(n) is { } found && found.ClrType == typeof(string) && !found.IsForeignKey())
                .ToList();

            return (ignored, name, names);
        }, this);

    private static bool Matches(IReadOnlyList<(Regex? Entity, Regex Property)> patterns, string entity, string property) =>
        patterns.Any(p => p.Property.IsMatch(property) && (p.Entity is null || p.Entity.IsMatch(entity)));

    private static Compiled Compile(AuditLogOptions options)
    {
        var dc = options.DataChanges;
        // Turning off the defaults drops only the built-in baseline; configured masks still apply.
        var masks = (dc.UseDefaultMasks ? Lists.Split(DefaultMasks) : [])
            .Concat(Lists.Split(dc.MaskedProperties));

        return new Compiled(
            Masked: masks.Select(PropertyPattern).ToList(),
            Ignored: Lists.Split(DefaultIgnored).Concat(Lists.Split(dc.IgnoredProperties)).Select(PropertyPattern).ToList(),
            IgnoredEntities: Lists.Split(dc.IgnoredEntities).Select(Glob).ToList(),
            NameProperties: Lists.Split(dc.NameProperties).Concat(Lists.Split(DefaultNames)).Distinct(StringComparer.Ordinal).ToList());
    }

    /// <summary>"Entity.Property" is entity-qualified; a bare "Property" matches in every entity.</summary>
    private static (Regex? Entity, Regex Property) PropertyPattern(string pattern)
    {
        // The last dot splits: "Ns.User.Password" gives entity "Ns.User" and property "Password";
        // a dot at index 0 leaves the whole text as a bare pattern.
        var qualified = pattern.LastIndexOf('.');
        return qualified > 0
            ? (Glob(pattern[..qualified]), Glob(pattern[(qualified + 1)..]))
            : (null, Glob(pattern));
    }

    /// <summary>
    /// Only * is a wildcard; everything else is literal and matching ignores case, so "*Hash"
    /// matches "passwordhash" but not "HashValue".
    /// </summary>
    private static Regex Glob(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace(@"\*", ".*", StringComparison.Ordinal) + "$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));

    private static string TrySerialize(System.Collections.IEnumerable value)
    {
        // Serializes by runtime type; on the listed failures the sequence's ToString is used
        // instead.
        try { return JsonSerializer.Serialize(value, value.GetType(), Json); }
        catch (Exception e) when (e is NotSupportedException or JsonException or InvalidOperationException) { return value.ToString() ?? ""; }
    }

    private sealed record Compiled(
        IReadOnlyList<(Regex? Entity, Regex Property)> Ignored,
        IReadOnlyList<(Regex? Entity, Regex Property)> Masked,
        IReadOnlyList<Regex> IgnoredEntities,
        IReadOnlyList<string> NameProperties);
}

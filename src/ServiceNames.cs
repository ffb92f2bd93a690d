using System.Reflection;

namespace Calravex.AuditLog;

/// <summary>Names the service that records the entries.</summary>
internal static class ServiceNames
{
    /// <summary>The configured service name, or the entry assembly's name when it is blank.</summary>
    public static string Resolve(AuditLogOptions options) =>
        string.IsNullOrWhiteSpace(options.ServiceName)
            ? Assembly.GetEntryAssembly()?.GetName().Name ?? ""
            : options.ServiceName;
}

/// <summary>Reads the comma-separated option values.</summary>
internal static class Lists
{
    /// <summary>The trimmed, non-blank items of <paramref name="value"/>; none for <c>null</c>.</summary>
    public static string[] Split(string? value) =>
        value?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];
}

namespace Calravex.AuditLog;

/// <summary>One property's value before and after a change, formatted as text.</summary>
/// <param name="Property">Name of the property.</param>
/// <param name="Before">Value before the change; <c>null</c> for a created row.</param>
/// <param name="After">Value after the change; <c>null</c> for a removed row.</param>
/// <param name="Masked">Whether the values were hidden by a mask rule.</param>
public sealed record AuditPropertyChange(string Property, string? Before, string? After, bool Masked);

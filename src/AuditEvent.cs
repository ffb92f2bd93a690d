namespace Calravex.AuditLog;

/// <summary>
/// A programmatically written audit event - what an application records about a business action, over and
/// above the data changes and HTTP activity captured automatically. Build one with the object initializer
/// and hand it to <see cref="IAuditLog.WriteAsync"/>.
/// </summary>
public sealed class AuditEvent(string action)
{
    /// <summary>Short name of what happened, e.g. <c>UserLoggedIn</c>, <c>OrderCreated</c>, <c>PasswordReset</c>.</summary>
    public string Action { get; } = action;

    /// <summary>Whether the audited operation succeeded; <c>false</c> records a failed attempt.</summary>
    public bool Succeeded { get; init; } = true;

    /// <summary>CLR type name of the affected entity, if the event refers to one.</summary>
    public string? EntityType { get; init; }

    /// <summary>Key of the affected entity (as a string so any key type fits).</summary>
    public string? EntityId { get; init; }

    /// <summary>Display name of the affected entity, if known.</summary>
    public string? EntityName { get; init; }

    /// <summary>Human-readable description of the event.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// Property changes for events that modify data outside the automatic capture - for example a
    /// change applied through a stored procedure or bulk operation that the EF Core interceptor cannot see.
    /// Leave <c>null</c> for plain events; entity-change entries produced by the interceptor carry their own.
    /// </summary>
    public IReadOnlyList<AuditPropertyChange>? Changes { get; init; }

    /// <summary>Extra context, stored alongside the event (e.g. the request path, the source system).</summary>
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    /// <summary>
    /// The actor responsible, overriding the usual resolution from the current request's principal - useful
    /// for background work (messages, scheduled jobs, webhooks) that has no user on the request.
    /// </summary>
    public AuditActor? Actor { get; init; }
}

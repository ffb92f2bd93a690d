namespace Calravex.AuditLog.Storage;

// Column widths, one place: the model and the database-backed sink cut to the same numbers —
// they must be, or a long route silently fails the write.
internal static class AuditColumns
{
    public const int ServiceName = 100;
    public const int Category = 20;
    public const int Action = 300;
    public const int EntityType = 200;
    public const int TableName = 200;
    public const int EntityId = 450;
    public const int EntityName = 300;
    public const int Description = 2000;
    public const int ActorId = 450;
    public const int ActorName = 256;
    public const int ActorType = 20;
    public const int ClientId = 200;
    public const int CompanyId = 64;
    public const int BranchId = 64;
    public const int IpAddress = 64;
    public const int UserAgent = 512;
    public const int HttpMethod = 10;
    public const int Path = 1000;
    public const int TraceId = 64;
    public const int OperationId = 64;

    // Cut to the widths above (a copy: the caller may have persisted the same instance
    // elsewhere). Never lets a write fail on too long a value — and the database keeps its own
    // varchar lengths, so the two must agree.
    public static AuditEntry Fit(AuditEntry e)
    {
        // Works on a copy, so the caller's instance is never changed.
        var fitted = e.Copy();
        // ServiceName, Category and Action come out non-null, with null becoming "". The other
        // fields keep their nulls.
        fitted.ServiceName = Cut(fitted.ServiceName, ServiceName) ?? "";
        fitted.Category = Cut(fitted.Category, Category) ?? "";
        fitted.Action = Cut(fitted.Action, Action) ?? "";
        fitted.EntityType = Cut(fitted.EntityType, EntityType);
        fitted.TableName = Cut(fitted.TableName, TableName);
        fitted.EntityId = Cut(fitted.EntityId, EntityId);
        fitted.EntityName = Cut(fitted.EntityName, EntityName);
        fitted.Description = Cut(fitted.Description, Description);
        fitted.ActorId = Cut(fitted.ActorId, ActorId);
        fitted.ActorName = Cut(fitted.ActorName, ActorName);
        fitted.ActorType = Cut(fitted.ActorType, ActorType);
        fitted.ClientId = Cut(fitted.ClientId, ClientId);
        fitted.CompanyId = Cut(fitted.CompanyId, CompanyId);
        fitted.BranchId = Cut(fitted.BranchId, BranchId);
        fitted.IpAddress = Cut(fitted.IpAddress, IpAddress);
        fitted.UserAgent = Cut(fitted.UserAgent, UserAgent);
        fitted.HttpMethod = Cut(fitted.HttpMethod, HttpMethod);
        fitted.Path = Cut(fitted.Path, Path);
        fitted.TraceId = Cut(fitted.TraceId, TraceId);
        fitted.OperationId = Cut(fitted.OperationId, OperationId);
        return fitted;
    }

    /// <summary>
    /// Counts UTF-16 characters. Null and values within the limit come back unchanged; for example,
    /// a 25-character Category keeps its first 20.
    /// </summary>
    private static string? Cut(string? value, int max) =>
        value is not null && value.Length > max ? value[..max] : value;
}

/*
 * One AutoLogs row describing a tracked entity change.
 */
using Microsoft.EntityFrameworkCore;

namespace TalnoVex.Models;

public class AutoLogItem
{
    /// <summary>
    /// Retention limit: AutoLogService deletes items whose Time is 365 days or more before now.
    /// </summary>
    public static readonly TimeSpan MaxTimeSpan = new(365, 0, 0, 0, 0);

    public int Id { get; set; }

    public string? ModelType { get; set; }
    public string? ModelName { get; set; }
    public string? ModelId { get; set; }
    public string? EntityState { get; set; }

    public AutoLogUserInfo? UserInfo { get; set; }
    public AutoLogRequestInfo? RequestInfo { get; set; }

    public DateTimeOffset Time { get; set; } = DateTimeOffset.UtcNow;
}

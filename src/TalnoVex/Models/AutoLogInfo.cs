/*
 * Owned record of who changed an entity, from where and when. Time defaults to UTC creation.
 */
using Microsoft.EntityFrameworkCore;

namespace TalnoVex.Models;

[Owned]
public class AutoLogInfo
{
    public AutoLogUserInfo? UserInfo { get; set; }
    public AutoLogRequestInfo? RequestInfo { get; set; }

    public DateTimeOffset Time { get; set; } = DateTimeOffset.UtcNow;
}

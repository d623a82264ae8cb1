using Microsoft.EntityFrameworkCore;

namespace TalnoVex.Models;

/// <summary>
/// Информация о создании записи журнала
/// </summary>
[Owned]
public class AutoLogCreationInfo
{
    /// <summary>
    /// Информация о пользователе
    /// </summary>
    public AutoLogUserInfo? UserInfo { get; set; }

    /// <summary>
    /// Информация о http запросе
    /// </summary>
    public AutoLogRequestInfo? RequestInfo { get; set; }

    /// <summary>
    /// Время создания записи
    /// </summary>
    public DateTimeOffset Time { get; set; } = DateTimeOffset.UtcNow;
}

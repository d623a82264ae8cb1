/*
 * Marks entities that carry a required UpdateInfo stamp, filled by SetUpdateInfo.
 */
namespace TalnoVex.Models.Contracts;

public interface IHasAutoLogUpdateInfo
{
    AutoLogInfo UpdateInfo { get; set; }
}

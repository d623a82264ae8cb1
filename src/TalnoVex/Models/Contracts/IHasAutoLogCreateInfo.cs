/*
 * Marks entities that carry a required CreateInfo stamp, filled by SetCreateInfo.
 */
namespace TalnoVex.Models.Contracts;

public interface IHasAutoLogCreateInfo
{
    AutoLogInfo CreateInfo { get; set; }
}

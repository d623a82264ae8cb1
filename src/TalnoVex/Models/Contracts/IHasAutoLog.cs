/*
 * Marker interface identifying entity types that take part in audit logging.
 */
namespace TalnoVex.Models.Contracts;

public interface IHasAutoLog
{
}

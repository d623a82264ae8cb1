/*
 * Optional service that supplies request details. A null result leaves them empty.
 */
using TalnoVex.Models;

namespace TalnoVex.Services.Contracts;

public interface IAutoLogRequestInfoProvider
{
    AutoLogRequestInfo? GetRequestInfo();
}

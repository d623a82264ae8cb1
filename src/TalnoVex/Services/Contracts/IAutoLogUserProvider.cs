/*
 * Optional service that supplies the current user. A null result leaves the user details empty.
 */
using TalnoVex.Models;

namespace TalnoVex.Services.Contracts;

public interface IAutoLogUserProvider
{
    AutoLogUserInfo? GetUserInfo();
}

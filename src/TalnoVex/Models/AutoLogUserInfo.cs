/*
 * Identity of the acting user, stored inline with the owning row. The lengths cap the generated
 * column sizes.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TalnoVex.Models;

[Owned]
public class AutoLogUserInfo
{
    [MaxLength(100)]
    public string? UserId { get; set; }
    [MaxLength(100)]
    public string? UserType { get; set; }
    [MaxLength(1000)]
    public string? UserName { get; set; }
}

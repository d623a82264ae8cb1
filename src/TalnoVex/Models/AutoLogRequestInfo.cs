/*
 * Client address captured for an audit entry, limited to 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TalnoVex.Models;

[Owned]
public class AutoLogRequestInfo
{
    [MaxLength(40)]
    public string? IpAddress { get; set; }
}

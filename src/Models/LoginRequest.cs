/*
 * Carries a login, password, optional company number and a Guid identifier.
 */
using System;

namespace Eureka.Models;

public class LoginRequest
{
    public Guid Id { get; set; }
    public string? Login { get; set; }
    public string? Password { get; set; }
    public int? Company { get; set; }
}

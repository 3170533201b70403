/*
 * Holds one person's name, birth year and month, and desired retirement and Social Security ages,
 * each number optional.
 */
namespace RetirementPlanner.Models;

public sealed class PersonInfo
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public int? BirthYear { get; set; }
    public int? BirthMonth { get; set; }
    public int? DesiredRetirementAge { get; set; }
    public int? DesiredSocialSecurityAge { get; set; }
}

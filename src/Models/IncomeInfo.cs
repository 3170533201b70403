/*
 * Holds the household's yearly income inputs for the primary person and the spouse: salaries now
 * and later, Social Security and pensions, each with an optional start age. Every field is
 * nullable, so an unset value stays distinct from zero.
 */
namespace RetirementPlanner.Models;

public sealed class IncomeInfo
{
    public decimal? PrimaryAnnualSalary { get; set; }
    public decimal? SpouseAnnualSalary { get; set; }
    public decimal? PrimaryAnnualSocialSecurity { get; set; }
    public decimal? SpouseAnnualSocialSecurity { get; set; }
    public decimal? PrimaryAnnualPension { get; set; }
    public decimal? SpouseAnnualPension { get; set; }
    public decimal? PrimaryFutureAnnualSalary { get; set; }
    public decimal? SpouseFutureAnnualSalary { get; set; }
    public int? PrimaryFutureSalaryStartAge { get; set; }
    public int? SpouseFutureSalaryStartAge { get; set; }
    public int? PrimarySocialSecurityStartAge { get; set; }
    public int? SpouseSocialSecurityStartAge { get; set; }
    public int? PrimaryPensionStartAge { get; set; }
    public int? SpousePensionStartAge { get; set; }
}

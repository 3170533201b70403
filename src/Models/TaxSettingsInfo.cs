/*
 * Holds the selected state and the source pages for federal and state tax figures, each preset to
 * a default.
 */
namespace RetirementPlanner.Models;

public sealed class TaxSettingsInfo
{
    public string FederalTaxSourceUrl { get; set; } = "https://taxfoundation.org/data/all/federal/2026-tax-brackets/";
    public string SelectedState { get; set; } = "New York";
    public string StateTaxSourceUrl { get; set; } = "https://ustax.tools/new-york-tax-brackets-2026/";
}

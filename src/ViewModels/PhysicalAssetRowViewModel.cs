/*
 * Holds one editable physical-asset row for the UI and converts it to and from a PhysicalAssetInfo
 * model. Setters store through SetProperty. Those for AssetType, Description, EstimatedValue and
 * Notes also raise HasContent on a real change. FromModel fills a new row from a model, and
 * ToModel returns a new model with trimmed text.
 */
using System;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

public sealed class PhysicalAssetRowViewModel : ObservableObject
{
    private string _assetType = string.Empty;
    private string _description = string.Empty;
    private decimal? _estimatedValue;
    private DateTime? _valueAsOfDate;
    private string _notes = string.Empty;

    public string AssetType
    {
        get => _assetType;
        set
        {
            if (SetProperty(ref _assetType, value))
            {
                NotifyContentChanged();
            }
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            if (SetProperty(ref _description, value))
            {
                NotifyContentChanged();
            }
        }
    }

    public decimal? EstimatedValue
    {
        get => _estimatedValue;
        set
        {
            if (SetProperty(ref _estimatedValue, value))
            {
                NotifyContentChanged();
            }
        }
    }

    public DateTime? ValueAsOfDate
    {
        get => _valueAsOfDate;
        // ValueAsOfDate is left out of HasContent, so it raises no HasContent change.
        set => SetProperty(ref _valueAsOfDate, value);
    }

    public string Notes
    {
        get => _notes;
        set
        {
            if (SetProperty(ref _notes, value))
            {
                NotifyContentChanged();
            }
        }
    }

    /// <summary>
    /// A row counts as filled when type, description or notes holds non-blank text or
    /// EstimatedValue is set; an estimate of 0 still counts, while a row with only a date does not.
    /// </summary>
    public bool HasContent =>
        !string.IsNullOrWhiteSpace(AssetType) ||
        !string.IsNullOrWhiteSpace(Description) ||
        EstimatedValue.HasValue ||
        !string.IsNullOrWhiteSpace(Notes);

    public static PhysicalAssetRowViewModel FromModel(PhysicalAssetInfo model)
    {
        return new PhysicalAssetRowViewModel
        {
            AssetType = model.AssetType,
            Description = model.Description,
            EstimatedValue = model.EstimatedValue,
            ValueAsOfDate = model.ValueAsOfDate,
            Notes = model.Notes
        };
    }

    /// <summary>
    /// Trims AssetType, Description and Notes, so "  Car " becomes "Car"; the numeric value and
    /// date pass through unchanged.
    /// </summary>
    public PhysicalAssetInfo ToModel()
    {
        return new PhysicalAssetInfo
        {
            AssetType = AssetType.Trim(),
            Description = Description.Trim(),
            EstimatedValue = EstimatedValue,
            ValueAsOfDate = ValueAsOfDate,
            Notes = Notes.Trim()
        };
    }

    /// <summary>
    /// SetProperty already announces the edited property; this adds the dependent HasContent.
    /// </summary>
    private void NotifyContentChanged()
    {
        OnPropertyChanged(nameof(HasContent));
    }
}

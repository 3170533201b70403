/*
 * Holds one editable financial-asset row for the UI and converts it to and from a
 * FinancialAssetInfo model. Each setter stores its value through SetProperty. The setters for
 * AssetType, Value, Institution and Notes also raise a change for HasContent when the value really
 * changed, so bindings on it re-evaluate. FromModel copies a model into a new row, and ToModel
 * builds a new model with the text fields trimmed. IsTaxable and ValueAsOfDate play no part in
 * HasContent.
 */
using System;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

public sealed class FinancialAssetRowViewModel : ObservableObject
{
    private string _assetType = string.Empty;
    private decimal? _value;
    private bool _isTaxable;
    private DateTime? _valueAsOfDate;
    private string _institution = string.Empty;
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

    public decimal? Value
    {
        get => _value;
        set
        {
            if (SetProperty(ref _value, value))
            {
                NotifyContentChanged();
            }
        }
    }

    public bool IsTaxable
    {
        get => _isTaxable;
        // No HasContent notification here, because the taxable flag never decides whether the row
        // has content.
        set => SetProperty(ref _isTaxable, value);
    }

    public DateTime? ValueAsOfDate
    {
        get => _valueAsOfDate;
        set => SetProperty(ref _valueAsOfDate, value);
    }

    public string Institution
    {
        get => _institution;
        set
        {
            if (SetProperty(ref _institution, value))
            {
                NotifyContentChanged();
            }
        }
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
    /// True when any of the type, value, institution or notes is filled in; whitespace-only text
    /// counts as empty, but a Value of 0 counts as content because only HasValue is tested, and a
    /// row with just IsTaxable or a date is still empty.
    /// </summary>
    public bool HasContent =>
        !string.IsNullOrWhiteSpace(AssetType) ||
        Value.HasValue ||
        !string.IsNullOrWhiteSpace(Institution) ||
        !string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// The object initializer runs the setters, so their HasContent notifications fire on an object
    /// with no listeners yet.
    /// </summary>
    public static FinancialAssetRowViewModel FromModel(FinancialAssetInfo model)
    {
        return new FinancialAssetRowViewModel
        {
            AssetType = model.AssetType,
            Value = model.Value,
            IsTaxable = model.IsTaxable,
            ValueAsOfDate = model.ValueAsOfDate,
            Institution = model.Institution,
            Notes = model.Notes
        };
    }

    /// <summary>
    /// Text is trimmed on the way out, so "  Brokerage " is stored as "Brokerage"; the row's own
    /// values stay untrimmed.
    /// </summary>
    public FinancialAssetInfo ToModel()
    {
        return new FinancialAssetInfo
        {
            AssetType = AssetType.Trim(),
            Value = Value,
            IsTaxable = IsTaxable,
            ValueAsOfDate = ValueAsOfDate,
            Institution = Institution.Trim(),
            Notes = Notes.Trim()
        };
    }

    /// <summary>
    /// Only HasContent is raised here; the changed property itself is already announced by
    /// SetProperty.
    /// </summary>
    private void NotifyContentChanged()
    {
        OnPropertyChanged(nameof(HasContent));
    }
}

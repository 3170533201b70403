/*
 * Holds one projection input value, either editable text or a navigation link. It compares the
 * edited text with a baseline to report IsDirty. User edits through EditText raise Changed, while
 * ResetBaseline replaces both texts without raising Changed.
 */
using System;
using System.Windows.Input;

namespace RetirementPlanner.ViewModels;

public sealed class ProjectionInputFactViewModel : ObservableObject
{
    private string _editText = string.Empty;
    private string _baselineText = string.Empty;

    public ProjectionInputFactViewModel(
        ProjectionFactKey key,
        string label,
        string value,
        bool isReadOnly = false,
        Action? navigate = null)
    {
        Key = key;
        Label = label;
        // A navigate action always makes the fact read-only, even when isReadOnly is false.
        IsReadOnly = isReadOnly || navigate != null;
        IsNavigable = navigate != null;
        _baselineText = value;
        _editText = value;
        if (navigate != null)
        {
            NavigateCommand = new RelayCommand(navigate);
        }
    }

    public ProjectionFactKey Key { get; }

    public string Label { get; }

    public bool IsReadOnly { get; }

    public bool IsNavigable { get; }

    public RelayCommand? NavigateCommand { get; }

    public string EditText
    {
        get => _editText;
        set
        {
            // Writes to read-only or navigable facts are ignored, so a two-way binding cannot
            // change their text; null is stored as an empty string.
            if (IsNavigable || IsReadOnly)
            {
                return;
            }

            if (!SetProperty(ref _editText, value ?? string.Empty))
            {
                return;
            }

            OnPropertyChanged(nameof(IsDirty));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Comparison is ordinal after trimming. For example, baseline "65" and edit " 65 " is not
    /// dirty, but "65.0" against "65" is dirty.
    /// </summary>
    public bool IsDirty =>
        !IsReadOnly
        && !IsNavigable
        && !string.Equals(
            _editText.Trim(),
            _baselineText.Trim(),
            StringComparison.Ordinal);

    public event EventHandler? Changed;

    /// <summary>
    /// Because Changed is not raised, owners that listen for edits are not told about a baseline
    /// reset, only bindings through the property notices.
    /// </summary>
    public void ResetBaseline(string value)
    {
        _baselineText = value ?? string.Empty;
        _editText = _baselineText;
        OnPropertyChanged(nameof(EditText));
        OnPropertyChanged(nameof(IsDirty));
    }
}

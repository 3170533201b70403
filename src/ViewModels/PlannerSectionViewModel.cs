using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Base class for wizard steps shown in the shell's left navigation. Each section edits its
/// own slice of the profile and participates in dirty tracking and validation.
/// </summary>
public abstract class PlannerSectionViewModel : ObservableObject
{
    /// <summary>
    /// Starts true, so a step stays selectable until a prerequisite check sets it false.
    /// </summary>
    private bool _isSelectable = true;

    protected PlannerSectionViewModel(string title, string subtitle, string icon)
    {
        Title = title;
        Subtitle = subtitle;
        Glyph = icon;
    }

    public string Title { get; }

    /// <summary>Short line shown under the step title in the navigation list.</summary>
    public string Subtitle { get; }

    public string Glyph { get; }

    /// <summary>False for placeholder steps that are not built yet.</summary>
    public virtual bool IsImplemented => true;

    /// <summary>False while a prerequisite for the step is missing.</summary>
    public bool IsSelectable
    {
        get => _isSelectable;
        set
        {
            if (SetProperty(ref _isSelectable, value))
            {
                // CanNavigate is derived from this flag, so it needs its own change notice.
                // IsImplemented is virtual and raises none.
                OnPropertyChanged(nameof(CanNavigate));
            }
        }
    }

    /// <summary>
    /// A step that is not implemented is never navigable, whatever IsSelectable says.
    /// </summary>
    public bool CanNavigate => IsImplemented && IsSelectable;

    /// <summary>Populates the section from the loaded profile.</summary>
    public abstract void Load(PlannerProfile profile);

    /// <summary>Writes the section's editable state back into the profile.</summary>
    public abstract void Apply(PlannerProfile profile);

    /// <summary>Raised when this section's data changes so the shell can track unsaved edits.</summary>
    public event EventHandler? Dirtied;

    /// <summary>
    /// True when the section has no outstanding validation errors — drives the step's status icon.
    /// </summary>
    public virtual bool IsValid => !HasErrors;

    /// <summary>
    /// Runs cross-field validation for the section as a whole. Individual fields already track
    /// their own errors as the user types; this method covers rules that span several fields.
    /// Sections with no such rules can leave the default no-op.
    /// </summary>
    public virtual void Validate()
    {
        // Default: no cross-field rules to check.
    }

    /// <summary>
    /// The null-conditional call means raising with no subscribers does nothing.
    /// </summary>
    protected void RaiseDirtied() => Dirtied?.Invoke(this, EventArgs.Empty);
}

using System.ComponentModel;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Display-only zoom shared by the sections that show a projection results grid.
/// </summary>
public interface IProjectionDisplaySettings : INotifyPropertyChanged
{
    int ZoomPercent { get; }

    double ZoomScale { get; }
}

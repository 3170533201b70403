// Stand-in for the maker's BMA.Licensing library: what the licence window shows.
using System.Windows.Media;

namespace BMA.Licensing;

public sealed class LicenseViewModel
{
    private readonly LicenseService _license;
    private readonly Action _statusChanged;

    public LicenseViewModel(LicenseService license, Action statusChanged)
    {
        _license = license;
        _statusChanged = statusChanged;
    }

    public string ProductName { get; private set; } = string.Empty;

    public ImageSource? Logo { get; private set; }

    public string Caption => _license.Status.Caption;

    public string Detail => _license.Status.Detail;

    public void UseBrand(string productName, ImageSource? logo)
    {
        ProductName = productName;
        Logo = logo;
    }

    public void Close() => _statusChanged();
}

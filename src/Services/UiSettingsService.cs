/*
 * Loads and saves one display preference as indented JSON. A missing, unreadable or malformed file
 * yields default settings instead of an error. Saving creates the data directory and overwrites
 * the file.
 */
using System.Text.Json;

namespace RetirementPlanner.Services;

/// <summary>Display preferences kept beside the plans, outside any encrypted vault.</summary>
public sealed class UiSettings
{
    public bool ProjectionShowCaptions { get; set; } = true;
}

/// <summary>Reads and writes <see cref="UiSettings"/> as JSON at <see cref="AppPaths.UiSettingsPath"/>.</summary>
public sealed class UiSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public UiSettings Load()
    {
        try
        {
            // A file holding JSON null also yields the defaults.
            return File.Exists(AppPaths.UiSettingsPath)
                ? JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(AppPaths.UiSettingsPath)) ?? new UiSettings()
                : new UiSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new UiSettings();
        }
    }

    public void Save(UiSettings settings)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        // The file is written in place, with no temporary file.
        File.WriteAllText(AppPaths.UiSettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}

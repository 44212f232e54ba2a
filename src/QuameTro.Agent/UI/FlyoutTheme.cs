/*
 * The flyout's colours for the current Windows setting: light or dark app mode, or the high
 * contrast system colours. Primary is the Ethos mint, used for the mark and the primary button.
 */
using Microsoft.Win32;

namespace QuameTro.Agent.UI;

internal sealed record FlyoutTheme(
    bool Dark, bool HighContrast, Color Surface, Color Text, Color Muted, Color Footer, Color Divider,
    Color Border, Color Primary, Color TimeSurface, Color TimeBorder)
{
    private static readonly FlyoutTheme Light = new(
        false, false, Rgb(0xF9F9F9), Rgb(0x1B1B1B), Rgb(0x5F5F5F), Rgb(0xF0F0F0), Rgb(0xE3E3E3),
        Rgb(0xCFCFCF), Rgb(0x00806A), Rgb(0xFFFFFF), Rgb(0xE3E3E3));

    private static readonly FlyoutTheme DarkTheme = new(
        true, false, Rgb(0x2C2C2C), Rgb(0xFFFFFF), Rgb(0xC5C5C5), Rgb(0x232323), Rgb(0x3A3A3A),
        Rgb(0x474747), Rgb(0x5FD4B4), Rgb(0x343434), Rgb(0x424242));

    /// <summary>
    /// High contrast wins over the app mode; its surface decides Dark. Without the app-mode value
    /// (older Windows) the theme is light, as Windows is by default.
    /// </summary>
    public static FlyoutTheme Current()
    {
        if (SystemInformation.HighContrast)
        {
            var window = SystemColors.Window;
            var text = SystemColors.WindowText;
            return new(window.GetBrightness() < .5f, true, window, text, text, window, text, text,
                SystemColors.Highlight, window, text);
        }

        return UsesDarkMode("AppsUseLightTheme") ? DarkTheme : Light;
    }

    /// <summary>
    /// Reads one of the Personalize switches: AppsUseLightTheme for windows, SystemUsesLightTheme
    /// for the taskbar. Only an explicit 0 means dark.
    /// </summary>
    public static bool UsesDarkMode(string setting) => Registry.GetValue(
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", setting, 1) is 0;

    private static Color Rgb(int value) => Color.FromArgb(value >> 16 & 0xFF, value >> 8 & 0xFF, value & 0xFF);
}

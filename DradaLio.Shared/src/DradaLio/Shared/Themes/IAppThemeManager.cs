/*
 * Reads and sets the application's current theme from the ApplicationTheme enum.
 */
namespace DradaLio.Shared.Themes
{
    public interface IAppThemeManager
    {
        ApplicationTheme CurrentTheme { get; set; }
    }
}

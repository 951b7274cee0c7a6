/*
 * Lets a caller get an AppTheme through one read-only property.
 */
namespace Theming.Common
{
    public interface IThemeProvider
    {
        AppTheme Theme { get; }
    }
}

/*
 * Two-value choice between a dark and a light application theme.
 */
namespace Website2ApkBuilder.Core.Interfaces
{
    public enum ApplicationTheme
    {
        Dark,
        Light
    }
}

/*
 * Lists the five top-level sections the app can show.
 */
namespace RenvaDor.App.ViewModels;

public enum AppSection
{
    Overview,
    Cleanup,
    Startup,
    OneClick,
    Uninstall
}

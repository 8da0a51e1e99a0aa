namespace MimeLix.Windows.Services;

/// <summary>The main sections of the shell; SectionCoordinator shows one at a time.</summary>
public enum AppSection
{
    Home,
    Live,
    Catalog,
    Favorites,
    Settings,
    Placeholder,
}

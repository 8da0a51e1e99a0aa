namespace MimeLix.Windows.Services;

/// <summary>Shows one registered section at a time and hides the others.</summary>
public sealed class SectionCoordinator
{
    private readonly Dictionary<AppSection, Action<bool>> _sections = new();

    /// <summary>Registering a section again replaces its callback.</summary>
    public void Register(AppSection section, Action<bool> setVisible)
    {
        _sections[section] = setVisible;
    }

    public void Show(AppSection section)
    {
        foreach (var (registered, setVisible) in _sections)
            setVisible(registered == section);
    }
}

/*
 * Registers a visibility callback for every AppSection and checks that after two Show calls only
 * the last section is visible. The dictionary count also proves that every section's callback was
 * called with an explicit value.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class SectionCoordinatorTests
{
    [Fact]
    public void ShowsExactlyTheChosenSection()
    {
        var visible = new Dictionary<AppSection, bool>();
        var sections = new SectionCoordinator();
        foreach (var section in Enum.GetValues<AppSection>())
            sections.Register(section, isVisible => visible[section] = isVisible);

        sections.Show(AppSection.Live);
        sections.Show(AppSection.Settings);

        Assert.Equal([AppSection.Settings], visible.Where(pair => pair.Value).Select(pair => pair.Key));
        Assert.Equal(Enum.GetValues<AppSection>().Length, visible.Count);
    }
}

/*
 * Sends live quality choices to SwitchLiveQualityAsync, either from the combo box or by index into
 * _liveQualityOptions. Combo box changes are ignored while _updatingLiveQualityOptions is set, so
 * refilling the options does not switch streams.
 */
using System.Collections.Concurrent;
using System.Windows.Controls;
using MimeLix.Windows.Services;
using ComboBox = System.Windows.Controls.ComboBox;
using Screen = System.Windows.Forms.Screen;

namespace MimeLix.Windows;

public partial class MainWindow
{
    private async void LiveQualityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingLiveQualityOptions || sender is not ComboBox { SelectedItem: LiveQualityOption option })
        {
            return;
        }

        await SwitchLiveQualityAsync(option);
    }

    private async Task SelectLiveQualityAsync(int index)
    {
        // Negative or out-of-range indexes are ignored.
        if (index >= 0 && index < _liveQualityOptions.Count)
        {
            await SwitchLiveQualityAsync(_liveQualityOptions[index]);
        }
    }
}

/*
 * Decides which status panel shows while a home-row retry is pending, and whether a newly loaded
 * row list differs from the current one. Comparison is positional, so reordered rows count as
 * changed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using MimeLix.Windows.Services;
using SystemIo = System.IO;

namespace MimeLix.Windows;

public partial class MainWindow
{
    // Row produced nothing on attempt 1 but attempt 2 is still pending:
    // show the loading panel, never the error panel.
    private void ShowHomeRowsRetryState(bool hasCards)
    {
        // Cards already shown stay visible; the loading panel appears only when there are none.
        HomeRowsLoadingPanel.Visibility = hasCards ? Visibility.Collapsed : Visibility.Visible;
        HomeRowsErrorPanel.Visibility = Visibility.Collapsed;
    }

    private static bool RowsChanged(IReadOnlyList<HomeContentRow> left, IReadOnlyList<HomeContentRow> right)
    {
        // Differing row counts settle it at once, before any per-item comparison.
        if (left.Count != right.Count) return true;
        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index].Title, right[index].Title, StringComparison.OrdinalIgnoreCase)) return true;
            if (left[index].Items.Count != right[index].Items.Count) return true;
            for (var item = 0; item < left[index].Items.Count; item++)
            {
                // Titles and subtitles ignore case; image sources and badges must match exactly,
                // so "Movies" versus "movies" is no change but a new image path is.
                if (left[index].Items[item].Item.Id != right[index].Items[item].Item.Id ||
                    !string.Equals(left[index].Items[item].Title, right[index].Items[item].Title, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(left[index].Items[item].ImageSource, right[index].Items[item].ImageSource, StringComparison.Ordinal) ||
                    !string.Equals(left[index].Items[item].Subtitle, right[index].Items[item].Subtitle, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(left[index].Items[item].Badge, right[index].Items[item].Badge, StringComparison.Ordinal))
                    return true;
            }
        }
        return false;
    }
}

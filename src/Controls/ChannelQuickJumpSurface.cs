using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MimeLix.Windows.Controls;

/// <summary>
/// Overlay that shows the channel number being typed. It never takes the mouse and starts hidden.
/// </summary>
public sealed class ChannelQuickJumpSurface : Border
{
    private static readonly Duration FadeDuration = new(TimeSpan.FromMilliseconds(450));
    private readonly TextBlock _valueTextBlock;
    private int _generation;
    private TaskCompletionSource? _fadeCompletion;

    public ChannelQuickJumpSurface()
    {
        _valueTextBlock = new TextBlock
        {
            FontSize = 44,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Child = _valueTextBlock;
        Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x10, 0x10, 0x10));
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(24, 10, 24, 12);
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(24);
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
    }

    public Task SetOverlayValueAsync(string text)
    {
        // A new value cancels a fade that is still running.
        StopFade();
        _valueTextBlock.Text = text;
        Visibility = Visibility.Visible;
        return Task.CompletedTask;
    }

    public Task ClearValueAsync()
    {
        if (Visibility != Visibility.Visible)
        {
            return Task.CompletedTask;
        }

        // Hidden only if no new value arrived while fading out.
        StopFade();
        var generation = _generation;
        var completion = new TaskCompletionSource();
        _fadeCompletion = completion;
        var fade = new DoubleAnimation(0, FadeDuration);
        fade.Completed += (_, _) =>
        {
            if (generation == _generation)
            {
                HideInstantly();
            }

            completion.TrySetResult();
        };
        BeginAnimation(OpacityProperty, fade);
        return completion.Task;
    }

    public void HideInstantly()
    {
        StopFade();
        _valueTextBlock.Text = string.Empty;
        Visibility = Visibility.Collapsed;
    }

    private void StopFade()
    {
        // A stopped fade raises no Completed, so its waiter is released here.
        _generation++;
        _fadeCompletion?.TrySetResult();
        _fadeCompletion = null;
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
    }
}

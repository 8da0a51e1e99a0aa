/*
 * Clips a FrameworkElement to a rounded rectangle that follows its ActualWidth and ActualHeight,
 * driven by the attached Radius property. A radius above zero subscribes the element to
 * SizeChanged and Loaded and applies the clip at once. Zero or less unsubscribes and removes the
 * clip. Apply either updates the current RectangleGeometry in place or assigns a new one, while a
 * private attached flag guards the write against reentry.
 */
using System.Windows;
using System.Windows.Media;

namespace MimeLix.Windows.Controls;

// Corta o elemento num retangulo de cantos arredondados que acompanha o
// tamanho.
public static class CornerClip
{
    public static readonly DependencyProperty RadiusProperty = DependencyProperty.RegisterAttached(
        "Radius",
        typeof(double),
        typeof(CornerClip),
        new PropertyMetadata(0d, OnRadiusChanged));

    // Marca interna de Apply contra a reentrada.
    private static readonly DependencyProperty ApplyingProperty = DependencyProperty.RegisterAttached(
        "Applying",
        typeof(bool),
        typeof(CornerClip),
        new PropertyMetadata(false));

    public static void SetRadius(DependencyObject element, double value) =>
        element.SetValue(RadiusProperty, value);

    public static double GetRadius(DependencyObject element) =>
        (double)element.GetValue(RadiusProperty);

    private static void OnRadiusChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not FrameworkElement element)
        {
            return;
        }

        // Handlers are removed first so repeated radius changes never stack duplicate
        // subscriptions; removing a handler that was never added does nothing.
        element.SizeChanged -= OnSizeChanged;
        element.Loaded -= OnLoaded;
        if (e.NewValue is double radius && radius > 0)
        {
            element.SizeChanged += OnSizeChanged;
            element.Loaded += OnLoaded;
            Apply(element);
        }
        else
        {
            // Clears whatever clip the element has, not only one set here.
            element.Clip = null;
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Apply((FrameworkElement)sender);

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // SizeChanged can arrive without a real change in either dimension, and those events are
        // ignored.
        if (!e.WidthChanged && !e.HeightChanged)
        {
            return;
        }

        Apply((FrameworkElement)sender);
    }

    private static void Apply(FrameworkElement element)
    {
        if (Equals(element.GetValue(ApplyingProperty), true))
        {
            return;
        }

        var radius = GetRadius(element);
        var width = element.ActualWidth;
        var height = element.ActualHeight;
        // Before layout the actual size is zero, so nothing is applied until Loaded or a later
        // SizeChanged supplies a real size.
        if (radius <= 0 || width <= 0 || height <= 0)
        {
            return;
        }

        // A clip that already matches is left alone, e.g. an existing 100x50 clip with radius 8
        // against a new size of 100.3x50 differs by under half a pixel on every value, so it is
        // kept.
        if (element.Clip is RectangleGeometry existing && !existing.IsFrozen
            && WithinHalfPixel(existing.Rect.Width, width) && WithinHalfPixel(existing.Rect.Height, height)
            && WithinHalfPixel(existing.RadiusX, radius) && WithinHalfPixel(existing.RadiusY, radius))
        {
            return;
        }

        element.SetValue(ApplyingProperty, true);
        try
        {
            // A frozen geometry cannot be changed, so it is replaced by a new one instead.
            if (element.Clip is RectangleGeometry reusable && !reusable.IsFrozen)
            {
                reusable.Rect = new Rect(0, 0, width, height);
                reusable.RadiusX = radius;
                reusable.RadiusY = radius;
            }
            else
            {
                element.Clip = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
            }
        }
        finally
        {
            element.SetValue(ApplyingProperty, false);
        }
    }

    private static bool WithinHalfPixel(double left, double right)
    {
        return Math.Abs(left - right) < 0.5;
    }
}

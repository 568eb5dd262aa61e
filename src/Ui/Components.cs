/*
 * Three small WPF building blocks for the app's windows: a stack panel that puts even gaps between
 * its visible children, a pill-shaped toggle switch drawn from a border and an ellipse, and a
 * uniform grid that starts at three columns. None of them shares state with the others.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LayoutFix.App.Ui;

/// <summary>A panel that puts a fixed space between stacked children along the
/// panel's orientation.</summary>
public sealed class SpacedStack : StackPanel
{
    public double Spacing { get; set; }

    protected override Size MeasureOverride(Size constraint)
    {
        ApplySpacing();
        return base.MeasureOverride(constraint);
    }

    /// <summary>
    /// Runs on every measure pass and rewrites each visible child's leading margin (top when
    /// vertical, left when horizontal): the first visible child gets 0 and every later one gets
    /// Spacing, so any leading margin the caller set is replaced. Collapsed children are skipped
    /// and never count as the first.
    /// </summary>
    private void ApplySpacing()
    {
        var first = true;
        foreach (var child in Children)
        {
            if (child is not FrameworkElement element || element.Visibility == Visibility.Collapsed)
            {
                continue;
            }
            var margin = element.Margin;
            var gap = first ? 0 : Spacing;
            element.Margin = Orientation == Orientation.Vertical
                ? new Thickness(margin.Left, gap, margin.Right, margin.Bottom)
                : new Thickness(gap, margin.Top, margin.Right, margin.Bottom);
            first = false;
        }
    }
}

/// <summary>An on/off switch with a sliding knob — native WPF has no pill toggle.</summary>
public sealed class Switch : ToggleButton
{
    private readonly Border track;
    private readonly Ellipse knob;
    private readonly TranslateTransform move = new();

    public Switch(bool on)
    {
        // Clearing the style and overriding the default style keeps the theme's ToggleButton
        // chrome from drawing, and the bare ContentPresenter template shows only the track.
        Style = null;
        OverridesDefaultStyle = true;
        Width = 42;
        Height = 22;
        Cursor = System.Windows.Input.Cursors.Hand;
        Template = MakeTemplate();
        knob = new Ellipse { Width = 14, Height = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(4, 0, 0, 0), RenderTransform = move };
        track = new Border { CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1.2), Child = knob };
        Content = track;
        // IsChecked is set before the Checked and Unchecked handlers are attached, so building a
        // switch raises no Toggled event, and the first Paint jumps straight to position without
        // animating.
        IsChecked = on;
        Paint(false);
        Checked += (_, _) => { Paint(true); Toggled?.Invoke(true); };
        Unchecked += (_, _) => { Paint(true); Toggled?.Invoke(false); };
        IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.45;
    }

    public event Action<bool>? Toggled;

    private static ControlTemplate MakeTemplate()
    {
        return new ControlTemplate(typeof(ToggleButton))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
        };
    }

    private void Paint(bool animated)
    {
        var on = IsChecked == true;
        track.Background = on ? DS.BrandBrush : Brushes.Transparent;
        track.BorderBrush = on ? Brushes.Transparent : DS.Secondary;
        knob.Fill = on ? Brushes.White : DS.Secondary;
        // The knob starts 4 px in from the left; shifting it 20 px puts the 14 px knob's right
        // edge at 38 of the 42 px width, which leaves the same 4 px gap on the right.
        var target = on ? 20.0 : 0;
        if (animated)
        {
            move.BeginAnimation(TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(
                    target, TimeSpan.FromMilliseconds(120))
                {
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase(),
                });
        }
        else
        {
            move.X = target;
        }
    }
}

/// <summary>The grid the language tiles sit in: three to a row unless Columns says otherwise.</summary>
public sealed class UniformGrid3 : UniformGrid
{
    public UniformGrid3() => Columns = 3;
}

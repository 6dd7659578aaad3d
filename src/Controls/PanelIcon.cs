/*
 * Draws one of a fixed set of outline glyphs, picked by Kind, from path data written on a 16×16
 * grid. Changing Kind or Foreground re-runs OnRender. OnRender picks the path string, strokes it
 * with a round-capped pen and scales the grid to the element's arranged size.
 */
using System.Windows;
using System.Windows.Media;

namespace ZenviVel.Controls;

/// <summary>
/// Geometric glyph drawn as a stroked path on a 16px grid.
/// </summary>
public sealed class PanelIcon : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes WPF redraw the glyph when Kind changes. The default of "Mic" matches the
    /// fallback arm of the switch.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(PanelIcon),
        new FrameworkPropertyMetadata("Mic", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Foreground is registered on this element itself, so setting it on a parent does not pass
    /// down to the icon.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(PanelIcon),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    /// <summary>
    /// The icon always asks for 16×16 whatever space is offered. A layout that arranges it larger
    /// or smaller still stretches the drawing through the scale transform.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(16, 16);

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);

        // Each arm is path mini-language data in 16-unit coordinates. Any Kind not listed,
        // including null, falls through to the microphone glyph.
        string data = Kind switch
        {
            // Help: round question mark.
            "Help" => "M8,1.5 A6.5,6.5 0 1 0 8,14.5 A6.5,6.5 0 1 0 8,1.5 M6,5.5 C6,2.7 10.5,2.8 10,5.8 C9.8,7.1 8,7.3 8,9 M8,11.2 L8,11.3",
            // Feedback: message bubble.
            "Feedback" => "M3,2.5 H13 Q14,2.5 14,3.5 V10.5 Q14,11.5 13,11.5 H7 L3,14 V11.5 H2 Q1,11.5 1,10.5 V3.5 Q1,2.5 3,2.5 Z M5,7 H5.1 M8,7 H8.1 M11,7 H11.1",
            // Language: globe.
            "Language" => "M8,1.5 A6.5,6.5 0 1 0 8,14.5 A6.5,6.5 0 1 0 8,1.5 M1.5,8 H14.5 M8,1.5 C4.5,4.5 4.5,11.5 8,14.5 C11.5,11.5 11.5,4.5 8,1.5",
            // Settings: gear.
            "Settings" => "M6.2,1.5 H9.8 L10.3,3.3 L12,4.3 L13.8,3.9 L15,6.8 L13.5,8 L13.5,9.7 L14.3,11.3 L11.9,13.7 L10.2,12.9 L8.5,13.5 L7.2,15 L4.4,13.8 L4.8,12 L3.8,10.3 L2,9.8 V6.2 L3.8,5.7 L4.8,4 L4.4,2.2 Z M8,5.3 A2.7,2.7 0 1 0 8,10.7 A2.7,2.7 0 1 0 8,5.3",
            // Power: power symbol.
            "Power" => "M8,1 V7 M4.1,3.2 A6,6 0 1 0 11.9,3.2",
            "Back" => "M10,3 L5,8 L10,13",
            "Forward" => "M6,3 L11,8 L6,13",
            "Chevron" => "M4,6 L8,10 L12,6",
            "Wave" => "M2,6 V10 M5,3 V13 M8,1 V15 M11,4 V12 M14,6 V10",
            "Speaker" => "M2,6 H5 L9,2.5 V13.5 L5,10 H2 Z M11,5 C13,6 13,10 11,11 M13,3 C16,5 16,11 13,13",
            "Crown" => "M1,4 L5,7 L8,2 L11,7 L15,4 L13,12 H3 Z M3,14 H13",
            "Shield" => "M8,1 L14,3 V7 C14,11 11,14 8,15 C5,14 2,11 2,7 V3 Z M5,7.5 L7,9.5 L11,5.5",
            "Key" => "M10,1.5 A4.5,4.5 0 1 0 10,10.5 A4.5,4.5 0 1 0 10,1.5 M6.5,9 L1,14.5 V12 L3,10 V8.5 L5.5,6 M11,4 H11.1",
            "Check" => "M8,1.5 A6.5,6.5 0 1 0 8,14.5 A6.5,6.5 0 1 0 8,1.5 M4.5,8 L7,10.5 L11.5,5.5",
            "Download" => "M8,1 V10 M4.5,6.5 L8,10 L11.5,6.5 M2,10 V14 H14 V10",
            "Refresh" => "M13,6 A5.5,5.5 0 1 0 13,10 M13,2 V6 H9",
            "Trash" => "M2,4 H14 M5,4 V2 H11 V4 M4,4 L5,14 H11 L12,4 M7,6 V12 M9,6 V12",
            "Cable" => "M7,1 H11 V3 M6,3 H12 V10 H10 V12 H8 V10 H6 Z M9,12 V13 Q9,15 6,15 H3 Q1,15 1,13 Q1,11 3,11 H5",
            "Headphones" => "M2,9 V7 A6,6 0 0 1 14,7 V9 M2,8 H4 V14 H2 Q1,14 1,13 V9 Q1,8 2,8 M14,8 H12 V14 H14 Q15,14 15,13 V9 Q15,8 14,8",
            "Copy" => "M5,5 H14 V15 H5 Z M11,4 V1 H1 V11 H4",
            "External" => "M9,1 H15 V7 M15,1 L7,9 M6,2 H2 V14 H14 V10",
            "Info" => "M8,1.5 A6.5,6.5 0 1 0 8,14.5 A6.5,6.5 0 1 0 8,1.5 M8,7 V11 M8,4.5 V4.6",
            "Bug" => "M5,4 L3,2 M11,4 L13,2 M3,7 H1 M13,7 H15 M3,11 L1,13 M13,11 L15,13 M4,5 Q8,1 12,5 V10 Q8,17 4,10 Z M8,5 V13",
            "Idea" => "M5,11 C5,9 2,9 2.5,5 C3,0 13,0 13.5,5 C14,9 11,9 11,11 Z M5,13 H11 M6,15 H10",
            _ /* Mic */ => "M8,1 A2.5,2.5 0 0 0 5.5,3.5 V8 A2.5,2.5 0 0 0 10.5,8 V3.5 A2.5,2.5 0 0 0 8,1 M3,7.5 V8 A5,5 0 0 0 13,8 V7.5 M8,13 V15 M5,15 H11"
        };

        // Round caps and joins let very short segments in the path data show as dots. The 1.4
        // width is in grid units, so it is scaled with the glyph.
        var pen = new Pen(Foreground, 1.4)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // Maps the 16-unit grid onto the arranged size. At 24×24 both factors are 1.5, so the
        // stroke becomes 2.1 pixels wide. A non-square size stretches the glyph unevenly.
        drawing.PushTransform(new ScaleTransform(ActualWidth / 16d, ActualHeight / 16d));
        // A null brush gives no fill, so only the outline is drawn.
        drawing.DrawGeometry(null, pen, Geometry.Parse(data));
        // Removes the scale transform pushed above. Without it, the transform would stay on the
        // drawing context.
        drawing.Pop();
    }
}

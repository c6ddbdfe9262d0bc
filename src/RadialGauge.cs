/*
 * A dashboard gauge drawn in code: a 270° track with an arc filled to Value percent in the Accent
 * brush, the value text in the middle, the label above and the detail line below. Setting any of
 * its properties redraws it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
namespace ProcessForgeUltimate.Controls;

public sealed class RadialGauge : FrameworkElement
{
    string label = "", valueText = "", detail = ""; Brush accent = Brushes.Cyan; double value;
    public string Label { get => label; set { label = value; InvalidateVisual(); } }
    public string ValueText { get => valueText; set { valueText = value; InvalidateVisual(); } }
    public string Detail { get => detail; set { detail = value; InvalidateVisual(); } }
    public Brush Accent { get => accent; set { accent = value; InvalidateVisual(); } }
    /// <summary>
    /// A percentage; values outside 0..100 are drawn as the nearest end.
    /// </summary>
    public double Value { get => value; set { this.value = Math.Clamp(double.IsNaN(value) ? 0 : value, 0, 100); InvalidateVisual(); } }
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight, r = Math.Max(10, Math.Min(w, h - 30) / 2 - 14); var c = new Point(w / 2, 26 + r + 4);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(38, 50, 71)), 10) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Arc(c, r, 100));
        if (value > 0) dc.DrawGeometry(null, new Pen(accent, 10) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Arc(c, r, value));
        Text(dc, label, 11, FontWeights.SemiBold, "#AFC0D8", 4);
        Text(dc, valueText, 22, FontWeights.Bold, "#F4F7FB", c.Y - 16);
        Text(dc, detail, 11, FontWeights.Normal, "#8E9CB2", c.Y + r * 0.7);
    }
    /// <summary>
    /// The arc starts at 135° (bottom left) and sweeps clockwise through 270° × percent / 100.
    /// </summary>
    static Geometry Arc(Point c, double r, double percent)
    {
        double a0 = 135 * Math.PI / 180, a1 = (135 + 270 * Math.Min(percent, 99.99) / 100) * Math.PI / 180;
        var g = new StreamGeometry();
        using (var x = g.Open()) { x.BeginFigure(new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0)), false, false); x.ArcTo(new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1)), new Size(r, r), 0, percent > 200.0 / 3, SweepDirection.Clockwise, true, false); }
        return g;
    }
    void Text(DrawingContext dc, string s, double size, FontWeight weight, string color, double y)
    {
        var t = new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, (Brush)new BrushConverter().ConvertFromString(color)!, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, ActualWidth - 16), TextAlignment = TextAlignment.Center, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        dc.DrawText(t, new Point(8, y));
    }
}

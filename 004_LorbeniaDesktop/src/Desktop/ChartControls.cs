using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Controls;

/// <summary>سلسلة خطّية في الرسم البياني</summary>
public sealed record ChartSeries(string Name, double[] Values, int Color, bool Dashed = false);

/// <summary>بيانات الرسم البياني الخطّي</summary>
public sealed record ChartData(string[] Labels, ChartSeries[] Series, string[] Tips);

/// <summary>بيانات الخريطة الحراريّة</summary>
public sealed record HeatData(string[] Rows, string[] Cols, double[][] Values, string[][] Tips);

/// <summary>
/// أساس الرسوم البيانية: يرسم بالموارد اللونيّة للمظهر المفعّل ليتطابق المظهران.
/// </summary>
public abstract class ChartBase : Control
{
    protected ChartBase()
    {
        // تغيّر المظهر الفاتح والليلي يكفي رسمًا جديدًا: الرسم وحده هو ما يقرأ الموارد ساعة الرسم.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>يعيد الرسم على خيط الواجهة.</summary>
    private void Redraw() => Dispatcher.UIThread.Post(InvalidateVisual);

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Dropping the handler here stops the event from redrawing, or holding on to, a chart that
        // is no longer shown.
        Branding.Changed -= Redraw;
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Removing first keeps a single subscription if the chart is attached twice without
        // detaching, so a change redraws once.
        Branding.Changed -= Redraw;
        Branding.Changed += Redraw;
        base.OnAttachedToVisualTree(e);
    }

    /// <summary>لون موردٍ تكوينيّ، مرتبطٍ بالمظهر المفعّل وقت الرسم</summary>
    protected IBrush Res(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush : Brushes.Gray;

    private static readonly string[] keys =
    [
        "BkAccent", "BkSuccess", "BkWarning", "BkDanger", "", "BkMuted",
    ];

    private static readonly IBrush violet = new SolidColorBrush(Color.Parse("#7A5AF8"));

    /// <summary>لون السلسلة بحسب ترتيبها</summary>
    protected IBrush Palette(int index)
        => index % 6 == 4 ? violet : Res(keys[index % 6]);

    /// <summary>موردٌ لونيّ بشفافيّةٍ معيّنة</summary>
    protected static Color Tint(IBrush brush, double alpha) => brush is ISolidColorBrush s
        ? Color.FromArgb((byte)(alpha * 255), s.Color.R, s.Color.G, s.Color.B)
        : Colors.Gray;

    private static FontFamily? family;

    /// <summary>نصّ بسطرٍ واحد مقصوص بدل تكسّره على عدّة أسطر.</summary>
    protected static FormattedText Text(string text, double size, IBrush brush, FontWeight weight = FontWeight.Regular, double width = double.PositiveInfinity)
    {
        // الخطّ يُقرأ من موارد التطبيق مرّة واحدة ثمّ يُحفظ
        family ??= (FontFamily)Application.Current!.FindResource("Geist")!;

        var typeface = new Typeface(family, FontStyle.Normal, weight);
        var result = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, size, brush)
        {
            // سطر واحد يُقصّ بعلامة حذف عند تجاوز العرض الممنوح
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        // Infinity means no limit; a zero or negative width is raised to 1.
        if (!double.IsInfinity(width))
            result.MaxTextWidth = Math.Max(1, width);
        return result;
    }

    /// <summary>منحنى بيزييه ينعّم المسار بين النقاط بدل الخطوط المستقيمة</summary>
    protected static StreamGeometry Curve(IReadOnlyList<Point> points, double? fillTo = null)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        // points needs at least one entry; an empty list throws here.
        context.BeginFigure(points[0], isFilled: fillTo is not null);
        for (var i = 1; i < points.Count; i++)
        {
            // Both control points sit at the horizontal midpoint at the neighbours' heights, so
            // each segment stays between the two values and never overshoots.
            var middle = (points[i - 1].X + points[i].X) / 2;
            context.CubicBezierTo(new(middle, points[i - 1].Y), new(middle, points[i].Y), points[i]);
        }

        // Filling runs down to floor under the last point, back to the first x, and closes, giving
        // the area under the curve.
        if (fillTo is { } floor)
        {
            context.LineTo(new(points[^1].X, floor));
            context.LineTo(new(points[0].X, floor));
            context.EndFigure(true);
        }
        else
        {
            context.EndFigure(false);
        }

        return geometry;
    }

    /// <summary>فقّاعة التلميح، داخل المنطقة المتاحة</summary>
    protected void Bubble(DrawingContext context, string tip, double x, double width, double height)
    {
        // Split always yields at least one line, so Max below has an element; the first line is
        // the bold title.
        var lines = tip.Split('\n').Select((line, i) => Text(line, 12,
            Res("BkForeground"), i == 0 ? FontWeight.SemiBold : FontWeight.Regular)).ToArray();
        var boxWidth = lines.Max(t => t.Width) + 20;
        var boxHeight = lines.Sum(t => t.Height) + 14;
        // Past the middle the bubble goes left of x, otherwise right, 12 apart. Math.Max(0, …)
        // keeps the clamp range valid when the box is wider than the area, pinning it to 0.
        var left = Math.Clamp(x > width / 2 ? x - boxWidth - 12 : x + 12, 0, Math.Max(0, width - boxWidth));
        var top = Math.Clamp(4, 0, Math.Max(0, height - boxHeight));
        context.DrawRectangle(Res("BkPanelSolid"), new Pen(Res("BkStrokeStrong"), 1),
            new(left, top, boxWidth, boxHeight), 10, 10);

        var line0 = top + 7;
        foreach (var text in lines)
        {
            context.DrawText(text, new(left + 10, line0));
            line0 += text.Height;
        }
    }
}

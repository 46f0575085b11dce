/*
 * Provides five theme renderers, each for a different IconTheme value, each overriding Theme and
 * DrawIcon on the IconRenderer base. DrawIcon appends drawings for an IconSpec's Contour and its
 * three variant paths to the given DrawingGroup at the given scale. Append order is paint order,
 * so later layers cover earlier ones. Duotone, TwoTone and Blueprint share one pattern: third
 * variant filled beneath, contour and first variant stroked, and second variant filled on top.
 * FlatLine omits the third layer, and SolidGlyph and Blueprint add their own extra layers.
 */
using System; using System.Windows; using System.Windows.Media; using System.Windows.Media.Imaging; using App.Licensing; using BatchLayoutGeneratorPro.Core.UI.Ribbon;
namespace IconRenderers;
internal sealed class FlatLineIconRenderer : IconRenderer
{
    private static readonly Color Line = Color.FromRgb(198, 204, 212);

    public override IconTheme Theme => IconTheme.FlatLine;

    protected override void DrawIcon(DrawingGroup group, IconSpec spec, double scale, int pixelSize)
    {
        // FlatLine uses one brush throughout: it strokes the contour and first variant and fills
        // the second variant, and it draws no third-variant layer.
        Brush fill = CreateBrush(Line, 1d);
        Pen pen = CreatePen(fill, ClampStroke(scale), PenLineCap.Round, PenLineJoin.Round);
        AddPenPath(group, spec.Contour, scale, pen);
        AddPenPath(group, spec.GetFirstVariant(), scale, pen);
        AddBrushPath(group, spec.GetSecondVariant(), scale, fill);
    }
}
internal sealed class DuotoneIconRenderer : IconRenderer
{
    private static readonly Color Primary = Color.FromRgb(6, 150, 215);
    private static readonly Color Secondary = Color.FromRgb(127, 211, 242);

    public override IconTheme Theme => IconTheme.Duotone;

    protected override void DrawIcon(DrawingGroup group, IconSpec spec, double scale, int pixelSize)
    {
        double stroke = ClampStroke(scale);
        // The third variant is drawn first with the Secondary colour at 0.25, so the strokes and
        // the solid second variant painted after it stay on top.
        AddBrushPath(group, spec.GetThirdVariant(), scale, CreateBrush(Secondary, 0.25));
        AddPenPath(group, spec.Contour, scale, CreatePen(CreateBrush(Primary, 1d), stroke, PenLineCap.Round, PenLineJoin.Round));
        AddPenPath(group, spec.GetFirstVariant(), scale, CreatePen(CreateBrush(Secondary, 1d), stroke, PenLineCap.Round, PenLineJoin.Round));
        AddBrushPath(group, spec.GetSecondVariant(), scale, CreateBrush(Primary, 1d));
    }
}
internal sealed class TwoToneIconRenderer : IconRenderer
{
    private static readonly Color Background = Color.FromRgb(58, 64, 72);
    private static readonly Color Contour = Color.FromRgb(154, 162, 172);
    private static readonly Color Accent = Color.FromRgb(232, 151, 58);

    public override IconTheme Theme => IconTheme.TwoTone;

    protected override void DrawIcon(DrawingGroup group, IconSpec spec, double scale, int pixelSize)
    {
        double stroke = ClampStroke(scale);
        // Background at 0.9 fills the third variant first; Accent then marks the first variant's
        // strokes and the second variant's fill, setting them apart from the Contour-coloured
        // outline.
        AddBrushPath(group, spec.GetThirdVariant(), scale, CreateBrush(Background, 0.9));
        AddPenPath(group, spec.Contour, scale, CreatePen(CreateBrush(Contour, 1d), stroke, PenLineCap.Round, PenLineJoin.Round));
        AddPenPath(group, spec.GetFirstVariant(), scale, CreatePen(CreateBrush(Accent, 1d), stroke, PenLineCap.Round, PenLineJoin.Round));
        AddBrushPath(group, spec.GetSecondVariant(), scale, CreateBrush(Accent, 1d));
    }
}
internal sealed class SolidGlyphIconRenderer : IconRenderer
{
    private static readonly Color Glyph = Color.FromRgb(6, 150, 215);
    private static readonly Color Cutout = Color.FromRgb(30, 34, 40);

    public override IconTheme Theme => IconTheme.SolidGlyph;

    protected override void DrawIcon(DrawingGroup group, IconSpec spec, double scale, int pixelSize)
    {
        Brush glyph = CreateBrush(Glyph, 1d);
        double stroke = ClampStroke(scale);
        // The third variant and contour are filled, and the contour is also stroked, all with the
        // glyph brush, which merges them into one solid shape.
        AddBrushPath(group, spec.GetThirdVariant(), scale, glyph);
        AddBrushPath(group, spec.Contour, scale, glyph);
        AddPenPath(group, spec.Contour, scale, CreatePen(glyph, stroke, PenLineCap.Round, PenLineJoin.Round));
        // The first variant is stroked in the glyph colour and then stroked again with the Cutout
        // pen clipped to the filled area, so Cutout shows only where the line crosses the solid
        // shape.
        if (!string.IsNullOrEmpty(spec.GetFirstVariant()))
        {
            AddPenPath(group, spec.GetFirstVariant(), scale, CreatePen(glyph, stroke, PenLineCap.Round, PenLineJoin.Round));
            // Nonzero makes overlapping contour and third-variant regions count as inside the
            // clip, where EvenOdd could leave holes at the overlaps.
            GeometryGroup clip = new GeometryGroup { FillRule = FillRule.Nonzero };
            clip.Children.Add(ParseGeometry(spec.Contour, scale));
            if (!string.IsNullOrEmpty(spec.GetThirdVariant()))
            {
                clip.Children.Add(ParseGeometry(spec.GetThirdVariant(), scale));
            }
            // A frozen WPF object is read-only, so the clip is frozen only once its children are
            // added, and cutout only once its path is in.
            clip.Freeze();
            DrawingGroup cutout = new DrawingGroup { ClipGeometry = clip };
            AddPenPath(cutout, spec.GetFirstVariant(), scale, CreatePen(CreateBrush(Cutout, 1d), stroke, PenLineCap.Round, PenLineJoin.Round));
            cutout.Freeze();
            group.Children.Add(cutout);
        }
        // The second variant is filled with the glyph brush and outlined by a Cutout pen at half
        // the stroke, never below 1; e.g. stroke 3 gives 1.5, and stroke 1.5 gives 1.
        if (!string.IsNullOrEmpty(spec.GetSecondVariant()))
        {
            Geometry geometry = ParseGeometry(spec.GetSecondVariant(), scale);
            group.Children.Add(new GeometryDrawing(glyph, CreatePen(CreateBrush(Cutout, 1d), Math.Max(1d, stroke * 0.5), PenLineCap.Round, PenLineJoin.Round), geometry));
        }
    }
}
internal sealed class BlueprintIconRenderer : IconRenderer
{
    /// <summary>
    /// Four L-shaped corner marks inside the 1-to-15 square, drawn through AddPenPath at the same
    /// scale as the spec paths.
    /// </summary>
    private const string RegistrationGeometry = "M1,4 V1 H4 M12,1 H15 V4 M15,12 V15 H12 M4,15 H1 V12";
    private static readonly Color Line = Color.FromRgb(79, 195, 232);

    public override IconTheme Theme => IconTheme.Blueprint;

    protected override void DrawIcon(DrawingGroup group, IconSpec spec, double scale, int pixelSize)
    {
        // Blueprint sizes its strokes itself instead of calling ClampStroke: scale 2 gives 1.5,
        // and any scale up to 4/3 gives the minimum of 1. Flat caps end each line exactly at its
        // endpoints.
        double stroke = Math.Max(1d, scale * 0.75);
        Pen linePen = CreatePen(CreateBrush(Line, 1d), stroke, PenLineCap.Flat, PenLineJoin.Bevel);
        Pen registrationPen = CreatePen(CreateBrush(Line, 0.55), Math.Max(1d, scale * 0.5), PenLineCap.Flat, PenLineJoin.Bevel);
        AddBrushPath(group, spec.GetThirdVariant(), scale, CreateBrush(Line, 0.1));
        AddPenPath(group, spec.Contour, scale, linePen);
        AddPenPath(group, spec.GetFirstVariant(), scale, linePen);
        AddBrushPath(group, spec.GetSecondVariant(), scale, CreateBrush(Line, 1d));
        // The registration marks are appended last, so they are drawn over the icon, using the
        // thinner pen at 0.55.
        AddPenPath(group, RegistrationGeometry, scale, registrationPen);
    }
}

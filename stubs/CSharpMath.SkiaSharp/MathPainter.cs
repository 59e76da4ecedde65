/*
 * Stand-in for the CSharpMath.SkiaSharp front end, which no registry here serves. The LaTeX layout
 * is the served CSharpMath.Rendering engine (package Sylinko.CSharpMath.Avalonia); this file only
 * hands its glyph paths, lines and rectangles on to an SKCanvas. Compiled into ChatAIBox.
 */
using System.Drawing;
using CSharpMath.Rendering.FrontEnd;
using SkiaSharp;
using Path = CSharpMath.Rendering.FrontEnd.Path;

namespace CSharpMath.SkiaSharp;

public class MathPainter : MathPainter<SKCanvas, SKColor>
{
    public override Color WrapColor(SKColor color) => Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
    public override SKColor UnwrapColor(Color color) => new(color.R, color.G, color.B, color.A);
    public override ICanvas WrapCanvas(SKCanvas canvas) => new SkiaCanvas(canvas);

    private sealed class SkiaCanvas(SKCanvas canvas) : ICanvas
    {
        public float Width => canvas.DeviceClipBounds.Width;
        public float Height => canvas.DeviceClipBounds.Height;
        public Color DefaultColor { get; set; }
        public Color? CurrentColor { get; set; }
        public PaintStyle CurrentStyle { get; set; }

        public SKPaint Paint(Color? color = null, bool stroke = false, float width = 1) => new()
        {
            IsAntialias = true,
            Color = ToSkia(color ?? CurrentColor ?? DefaultColor),
            Style = stroke || CurrentStyle == PaintStyle.Stroke ? SKPaintStyle.Stroke : SKPaintStyle.Fill,
            StrokeWidth = width,
        };
        private static SKColor ToSkia(Color color) => new(color.R, color.G, color.B, color.A);

        public Path StartNewPath() => new SkiaPath(this, canvas);
        public void DrawLine(float x1, float y1, float x2, float y2, float lineThickness)
        {
            using var paint = Paint(stroke: true, width: lineThickness);
            canvas.DrawLine(x1, y1, x2, y2, paint);
        }
        public void StrokeRect(float left, float top, float width, float height)
        {
            using var paint = Paint(stroke: true);
            canvas.DrawRect(left, top, width, height, paint);
        }
        public void FillRect(float left, float top, float width, float height)
        {
            using var paint = Paint();
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawRect(left, top, width, height, paint);
        }
        public void Save() => canvas.Save();
        public void Translate(float dx, float dy) => canvas.Translate(dx, dy);
        public void Scale(float sx, float sy) => canvas.Scale(sx, sy);
        public void Restore() => canvas.Restore();
    }

    private sealed class SkiaPath(SkiaCanvas owner, SKCanvas canvas) : Path
    {
        private readonly SKPath path = new();
        public override Color? Foreground { get; set; }
        public override void MoveTo(float x, float y) => path.MoveTo(x, y);
        public override void LineTo(float x, float y) => path.LineTo(x, y);
        public override void Curve3(float x1, float y1, float x2, float y2) => path.QuadTo(x1, y1, x2, y2);
        public override void Curve4(float x1, float y1, float x2, float y2, float x3, float y3) => path.CubicTo(x1, y1, x2, y2, x3, y3);
        public override void CloseContour() => path.Close();
        public override void Dispose()
        {
            using var paint = owner.Paint(Foreground);
            canvas.DrawPath(path, paint);
            path.Dispose();
        }
    }
}

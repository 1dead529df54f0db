// Stand-in for Microsoft.Maui.Graphics.Skia (not served): IImage and a bitmap export context on SkiaSharp.
using System.Numerics;
using Microsoft.Maui.Graphics.Text;
using SkiaSharp;

namespace Microsoft.Maui.Graphics.Skia;

public class SkiaImage : IImage
{
    public SkiaImage(SKBitmap bitmap) => Bitmap = bitmap;

    public SKBitmap Bitmap { get; }
    public float Width => Bitmap.Width;
    public float Height => Bitmap.Height;

    public static IImage FromStream(Stream stream, ImageFormat format = ImageFormat.Png) => new SkiaImage(SKBitmap.Decode(stream));

    public IImage Downsize(float maxWidthOrHeight, bool disposeOriginal = false) => Downsize(maxWidthOrHeight, maxWidthOrHeight, disposeOriginal);

    public IImage Downsize(float maxWidth, float maxHeight, bool disposeOriginal = false)
    {
        var scale = Math.Min(1, Math.Min(maxWidth / Width, maxHeight / Height));
        return Resize(Width * scale, Height * scale, ResizeMode.Fit, disposeOriginal);
    }

    /// <summary>
    /// resizeMode is ignored: the bitmap is always stretched to exactly the given width and height,
    /// truncated to whole pixels, whereas Microsoft.Maui.Graphics.Skia honours Fit, Fill and Bleed.
    /// </summary>
    public IImage Resize(float width, float height, ResizeMode resizeMode = ResizeMode.Fit, bool disposeOriginal = false)
    {
        var resized = Bitmap.Resize(new SKImageInfo((int)width, (int)height), new SKSamplingOptions(SKFilterMode.Linear));
        if (disposeOriginal) Dispose();
        return new SkiaImage(resized);
    }

    public void Save(Stream stream, ImageFormat format = ImageFormat.Png, float quality = 1)
    {
        var skFormat = format == ImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        using var data = Bitmap.Encode(skFormat, (int)(quality * 100));
        data.SaveTo(stream);
    }

    public Task SaveAsync(Stream stream, ImageFormat format = ImageFormat.Png, float quality = 1)
    {
        Save(stream, format, quality);
        return Task.CompletedTask;
    }

    public IImage ToPlatformImage() => this;

    public void Draw(ICanvas canvas, RectF dirtyRect) => canvas.DrawImage(this, dirtyRect.X, dirtyRect.Y, dirtyRect.Width, dirtyRect.Height);

    public void Dispose() => Bitmap.Dispose();
}

public class SkiaBitmapExportContext : BitmapExportContext
{
    private readonly SKBitmap _bitmap;
    private readonly SKCanvas _canvas;
    private readonly bool _disposeBitmap;

    public SkiaBitmapExportContext(int width, int height, float displayScale, int dpi = 72, bool disposeBitmap = true, bool transparent = true)
        : base(width, height, dpi)
    {
        _bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, transparent ? SKAlphaType.Premul : SKAlphaType.Opaque);
        _canvas = new SKCanvas(_bitmap);
        _canvas.Clear(transparent ? SKColors.Transparent : SKColors.White);
        _disposeBitmap = disposeBitmap;
        Canvas = new SkiaCanvas(_canvas) { DisplayScale = displayScale };
    }

    public override ICanvas Canvas { get; }
    public override IImage Image => new SkiaImage(_bitmap);

    public override void WriteToStream(Stream stream)
    {
        _canvas.Flush();
        using var data = _bitmap.Encode(SKEncodedImageFormat.Png, 100);
        data.SaveTo(stream);
    }

    public override void Dispose()
    {
        _canvas.Dispose();
        if (_disposeBitmap) _bitmap.Dispose();
        base.Dispose();
    }
}

/// <summary>Draws images, lines and shapes on a Skia canvas; text and paths are not drawn.</summary>
public class SkiaCanvas : ICanvas
{
    private readonly SKCanvas _canvas;
    private readonly SKPaint _stroke = new() { IsStroke = true, IsAntialias = true, Color = SKColors.Black };
    private readonly SKPaint _fill = new() { IsAntialias = true, Color = SKColors.White };

    public SkiaCanvas(SKCanvas canvas) => _canvas = canvas;

    private static SKColor ToSk(Color c) => new((byte)(c.Red * 255), (byte)(c.Green * 255), (byte)(c.Blue * 255), (byte)(c.Alpha * 255));

    public float DisplayScale { get; set; } = 1;
    public float StrokeSize { set => _stroke.StrokeWidth = value; }
    public float MiterLimit { set => _stroke.StrokeMiter = value; }
    public Color StrokeColor { set => _stroke.Color = ToSk(value); }
    /// <summary>
    /// Cap, join, dash, font, alpha and blend settings are dropped, so strokes stay solid with
    /// Skia's default butt caps.
    /// </summary>
    public LineCap StrokeLineCap { set { } }
    public LineJoin StrokeLineJoin { set { } }
    public float[] StrokeDashPattern { set { } }
    public float StrokeDashOffset { set { } }
    public Color FillColor { set => _fill.Color = ToSk(value); }
    public Color FontColor { set { } }
    public IFont Font { set { } }
    public float FontSize { set { } }
    public float Alpha { set { } }
    public bool Antialias { set => _stroke.IsAntialias = _fill.IsAntialias = value; }
    public BlendMode BlendMode { set { } }

    public void DrawImage(IImage image, float x, float y, float width, float height)
    {
        if (image is SkiaImage skia) _canvas.DrawBitmap(skia.Bitmap, new SKRect(x, y, x + width, y + height));
    }

    public void DrawLine(float x1, float y1, float x2, float y2) => _canvas.DrawLine(x1, y1, x2, y2, _stroke);
    public void DrawRectangle(float x, float y, float width, float height) => _canvas.DrawRect(x, y, width, height, _stroke);
    public void FillRectangle(float x, float y, float width, float height) => _canvas.DrawRect(x, y, width, height, _fill);
    public void DrawRoundedRectangle(float x, float y, float width, float height, float cornerRadius) => _canvas.DrawRoundRect(x, y, width, height, cornerRadius, cornerRadius, _stroke);
    public void FillRoundedRectangle(float x, float y, float width, float height, float cornerRadius) => _canvas.DrawRoundRect(x, y, width, height, cornerRadius, cornerRadius, _fill);
    public void DrawEllipse(float x, float y, float width, float height) => _canvas.DrawOval(new SKRect(x, y, x + width, y + height), _stroke);
    public void FillEllipse(float x, float y, float width, float height) => _canvas.DrawOval(new SKRect(x, y, x + width, y + height), _fill);
    public void ClipRectangle(float x, float y, float width, float height) => _canvas.ClipRect(new SKRect(x, y, x + width, y + height));
    public void SubtractFromClip(float x, float y, float width, float height) => _canvas.ClipRect(new SKRect(x, y, x + width, y + height), SKClipOperation.Difference);
    public void Rotate(float degrees, float x, float y) => _canvas.RotateDegrees(degrees, x, y);
    public void Rotate(float degrees) => _canvas.RotateDegrees(degrees);
    public void Scale(float sx, float sy) => _canvas.Scale(sx, sy);
    public void Translate(float tx, float ty) => _canvas.Translate(tx, ty);
    public void ConcatenateTransform(Matrix3x2 transform) => _canvas.Concat(new SKMatrix(transform.M11, transform.M21, transform.M31, transform.M12, transform.M22, transform.M32, 0, 0, 1));
    /// <summary>
    /// Only Skia's matrix and clip are saved and restored; stroke and fill paints keep their latest
    /// settings, and RestoreState reports true even with nothing saved, unlike MAUI canvases.
    /// </summary>
    public void SaveState() => _canvas.Save();
    public bool RestoreState() { _canvas.Restore(); return true; }
    /// <summary>
    /// Resets only the transform; clip and paint settings stay as they are.
    /// </summary>
    public void ResetState() => _canvas.ResetMatrix();

    public void DrawPath(PathF path) => throw new NotSupportedException();
    public void FillPath(PathF path, WindingMode windingMode) => throw new NotSupportedException();
    public void ClipPath(PathF path, WindingMode windingMode = WindingMode.NonZero) => throw new NotSupportedException();
    public void DrawArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise, bool closed) => throw new NotSupportedException();
    public void FillArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise) => throw new NotSupportedException();
    public void DrawString(string value, float x, float y, HorizontalAlignment horizontalAlignment) => throw new NotSupportedException();
    public void DrawString(string value, float x, float y, float width, float height, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, TextFlow textFlow = TextFlow.ClipBounds, float lineSpacingAdjustment = 0) => throw new NotSupportedException();
    public void DrawText(IAttributedText value, float x, float y, float width, float height) => throw new NotSupportedException();
    /// <summary>
    /// Shadows are ignored, and SetFillPaint takes only solid paints, so gradient and pattern fills
    /// leave the fill colour unchanged.
    /// </summary>
    public void SetShadow(SizeF offset, float blur, Color color) { }
    public void SetFillPaint(Paint paint, RectF rectangle) { if (paint is SolidPaint solid) FillColor = solid.Color; }
    public SizeF GetStringSize(string value, IFont font, float fontSize) => throw new NotSupportedException();
    public SizeF GetStringSize(string value, IFont font, float fontSize, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment) => throw new NotSupportedException();
}

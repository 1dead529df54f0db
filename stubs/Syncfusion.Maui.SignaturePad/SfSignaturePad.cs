// Stand-in for Syncfusion.Maui.SignaturePad (licensed, not served): collects strokes and renders
// them as a PNG with SkiaSharp.
using SkiaSharp;

namespace Syncfusion.Maui.SignaturePad;

public class SfSignaturePad : View
{
    public static readonly BindableProperty StrokeColorProperty = BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(SfSignaturePad), Colors.Black);

    private readonly List<List<float>> _strokes = new();

    public Color StrokeColor { get => (Color)GetValue(StrokeColorProperty); set => SetValue(StrokeColorProperty, value); }

    /// <summary>Number of strokes drawn so far.</summary>
    public int StrokeCount => _strokes.Count;

    /// <summary>Adds one stroke through the given points, in the pad's coordinates.</summary>
    public void AddStroke(IEnumerable<Point> points) =>
        _strokes.Add(points.SelectMany(p => new[] { (float)p.X, (float)p.Y }).ToList());

    public void Clear() => _strokes.Clear();

    /// <summary>Each stroke as a flat list of x,y pairs.</summary>
    public List<List<float>> GetSignaturePoints() => _strokes.Select(s => s.ToList()).ToList();

    /// <summary>The pad's area with the strokes drawn on a transparent background, as PNG.</summary>
    public ImageSource? ToImageSource()
    {
        if (_strokes.Count == 0) return null;
        var width = Width > 0 ? (int)Width : 360;
        var height = Height > 0 ? (int)Height : 480;
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = SKColor.Parse(StrokeColor.ToArgbHex()), StrokeWidth = 3, IsStroke = true, IsAntialias = true })
        {
            canvas.Clear(SKColors.Transparent);
            foreach (var stroke in _strokes)
                for (var i = 2; i + 1 < stroke.Count; i += 2)
                    canvas.DrawLine(stroke[i - 2], stroke[i - 1], stroke[i], stroke[i + 1], paint);
        }
        var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        return ImageSource.FromStream(() => new MemoryStream(png));
    }
}

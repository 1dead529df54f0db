/*
 * Lets the user draw a signature, crops the rendered pad image to the bounding box of the stroke
 * points plus padding, writes the result to a memory stream and hands it to OnResult before
 * leaving the page. An empty pad shows an alert instead. Tapping the header asks whether to keep a
 * non-empty signature, then either submits or just leaves.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Syncfusion.Maui.SignaturePad;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Skia;
using System.IO;

namespace RensaZa.Pages
    {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePage : PageBase
        {
        /// <summary>
        /// Margin in pixels added on each side of the cropped signature.
        /// </summary>
        private const int SignaturePadding = 8;
        private string _title;

        public SignaturePage(string title)
            {
            InitializeComponent();
            Title = title;
            }

        public string Title
            {
            get => _title;
            set
                {
                _title = value;
                OnPropertyChanged();
                }
            }

        /// <summary>
        /// Raised only from SubmitClicked after a crop succeeds; with no subscriber the stream goes
        /// nowhere.
        /// </summary>
        public event EventHandler<MemoryStream> OnResult;

        private void ClearClicked(object sender, EventArgs e) => PadView.Clear();

        private async void SubmitClicked(object sender, EventArgs e)
            {
            // A null point list is treated as empty, so the check below covers both cases.
            var points = PadView.GetSignaturePoints() ?? [];
            var img = PadView.ToImageSource() as StreamImageSource;
            // The user stays on the page when there is no image or nothing was drawn.
            if (img == null || img.IsEmpty || points.Count == 0)
                {
                await ShowAlert("Leeres Feld", "Bitte unterzeichnen Sie mit Ihrer Unterschrift", "OK", "");
                return;
                }
                
            // The edges start inverted so that the first point sets all four of them.
            var imgRect = new RectF(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);

            // Each stroke is a flat run of numbers read in pairs as x,y; for example, [10,20,30,5]
            // gives the points (10,20) and (30,5), so the box becomes Left 10, Right 30, Top 5,
            // Bottom 20.
            foreach (var stoke in points.SelectMany((stoke) => stoke.Select((i) => 1.0f * i).Chunk(2)))
                {
                if (stoke[0] < imgRect.Left)
                    {
                    imgRect.Left = stoke[0];
                    }
                if (stoke[0] > imgRect.Right)
                    {
                    imgRect.Right = stoke[0];
                    }
                if (stoke[1] < imgRect.Top)
                    {
                    imgRect.Top = stoke[1];
                    }
                if (stoke[1] > imgRect.Bottom)
                    {
                    imgRect.Bottom = stoke[1];
                    }
                }
            Console.WriteLine(imgRect);
            Microsoft.Maui.Graphics.IImage image = SkiaImage.FromStream(await img.Stream(CancellationToken.None));
            Console.WriteLine("Image: " + image.Width + "x" + image.Height);
            Console.WriteLine("Image: Density: " + 1.0);

            // The canvas is the box plus padding on both sides; for the example box this is 20+16
            // by 15+16, or 36 by 31 pixels.
            using (var canvas = new SkiaBitmapExportContext((int)imgRect.Width + 2 * SignaturePadding, (int)imgRect.Height + 2 * SignaturePadding, 1.0f, 72, true, true))
                {

                // The whole image is shifted so that the box's corner lands at (8,8); with Left 10
                // the x offset is -2, and everything outside the canvas is clipped.
                canvas.Canvas.DrawImage(image, -imgRect.Left + SignaturePadding, -imgRect.Top + SignaturePadding, image.Width, image.Height);
                MemoryStream png = new MemoryStream();
                canvas.WriteToStream(png);

                // Subscribers get the stream before the page is popped.
                OnResult?.Invoke(this, png);
                await PopAsync();
                }
        }

        /// <summary>
        /// Mutable edges, so the loop above can widen the box one point at a time.
        /// </summary>
        private class RectF
            {
            public float Left, Top, Right, Bottom;
            public RectF(float left, float top, float right, float bottom)
                {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
                }
            public float Width => Right - Left;
            public float Height => Bottom - Top;

            public override string ToString() =>
                $"Left: {Left}, Top: {Top}, Right: {Right}, Bottom: {Bottom}";
            }

        private async void HeaderClicked(object? sender, EventArgs eventArgs)
            {
            
                var points = PadView.GetSignaturePoints() ?? [];
                bool ask = 
                    PadView.ToImageSource() is StreamImageSource { IsEmpty: false } && 
                    points.Count > 0;
                // The question is asked only when the pad has content; otherwise the page simply
                // closes.
                if (ask)
                {
                    ask = await ShowAlert("Übernehmen", "Möchten Sie die Unterschrift übernehmen?", "Ja", "Nein");
                }
                
                    
                
                // SubmitClicked ignores its arguments and pops the page itself.
                if (ask) SubmitClicked(null, null);
                else await PopAsync();
                
            }
        }
    }

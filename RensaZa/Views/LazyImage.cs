using System.IO;
using Microsoft.Maui.Controls;

namespace RensaZa.Views;

/// <summary>
/// Image whose Source follows LazySource only when the new source differs from the current one. An
/// equal source is left in place, so the image does not reload.
/// </summary>
public class LazyImage : Image
{
	public static readonly BindableProperty LazySourceProperty = BindableProperty.Create(
		nameof(LazySource),
		typeof(ImageSource),
		typeof(LazyImage),
		propertyChanged: (bindable, _, newVal) =>
		{
			var page = (LazyImage)bindable;
			var value = (ImageSource)newVal;
			// Cancels the comparison still running from an earlier change, so only the latest
			// LazySource may replace Source.
			page._sourceUpdateToken?.Cancel(true);
			// The token times out after ImageSourceStreamTimeout, so a stream resolver that never
			// returns cannot keep the comparison alive. It is made here, before the next change
			// can cancel it.
			page._sourceUpdateToken = new CancellationTokenSource(ImageSourceStreamTimeout);
			var token = page._sourceUpdateToken.Token;

#pragma warning disable CS4014 // noawait is used intentionally here; don't wait for the result of the updating the ImageSource; newVal doesn't change
			Task.Run(async () =>
			{
				if (!await AreImageSourcesEqual(page.Source, value, token))
				{
					// This runs on a thread-pool thread, so Source is cleared and rebound one-time
					// through the dispatcher.
					page.Dispatcher.Dispatch(() =>
					{
						page.ClearValue(SourceProperty);
						page.SetBinding(SourceProperty, new Binding("LazySource", BindingMode.OneTime, source: page));
					});
				}
			});
#pragma warning restore CS4014
		});

	public ImageSource LazySource
	{
		get => (ImageSource)GetValue(LazySourceProperty);
		set => SetValue(LazySourceProperty, value);
	}

	private const int ImageSourceStreamTimeout = 10000; // in ms, avoid deadlock in Source stream resolver logic, which would found as final still active by LazyImage

	private CancellationTokenSource _sourceUpdateToken;

	private static async Task<bool> AreImageSourcesEqual(Microsoft.Maui.IImageSource src, ImageSource other, CancellationToken token)
	{
		if (src is null && other is null) return true;
		if (src is null || other is null || src.GetType() != other.GetType() || src.IsEmpty || other.IsEmpty) return false;
		if (src is UriImageSource uri) return uri.Uri == ((UriImageSource)other).Uri;
		if (src is FileImageSource file) return file.File == ((FileImageSource)other).File;
		// Stream sources count as equal when both streams exist and have the same Length. Their
		// content is not read.
		if (src is StreamImageSource stream)
		{
			using var srcStream = await stream.Stream(token);
			using var otherStream = await ((StreamImageSource)other).Stream(token);

			return CompareStreams(srcStream, otherStream);
		}

		// Other kinds cannot be compared, so they count as different and the new one is shown.
		return false;
	}

	private static bool CompareStreams(Stream s1, Stream s2)
	{
		return s1 is not null && s2 is not null && s1.Length == s2.Length;
	}
}

/*
 * Holds a plain image, a tinted image and two tint colours for the selected and unselected states;
 * only TintedImage cannot be changed after construction.
 */
using Microsoft.Maui.Graphics;

namespace RensaZa.Views
{
	public class Icon
	{
		public ImageSource Image { get; set; }
		public ImageSource TintedImage { get; }
		public Color UnselectedTint { get; set; }
		public Color SelectedTint { get; set; }

        public Icon(ImageSource image, ImageSource tintedImage, Color unselectedTint, Color selectedTint)
        {
			Image = image;
			TintedImage = tintedImage;
			UnselectedTint = unselectedTint;
            SelectedTint = selectedTint;
        }
    }
}

/*
 * Image control whose Source is chosen from two bindable properties, an Icon and a Tinted flag.
 * The constructor binds Source to both through a multi-binding that passes a function as the
 * converter parameter, and the function picks the image from the current values.
 */
using RensaZa.Utils.Converter;
using Microsoft.Maui.Graphics;

namespace RensaZa.Views
{
	public class IconView : Image
	{
        public static readonly BindableProperty TintedProperty =
            BindableProperty.Create(
                propertyName: nameof(Tinted),
                returnType: typeof(bool),
                declaringType: typeof(IconView),
                defaultValue: false);

        public bool Tinted { get => (bool)GetValue(TintedProperty); set => SetValue(TintedProperty, value); }

        public static readonly BindableProperty IconProperty =
            BindableProperty.Create(
                propertyName: nameof(Icon),
                returnType: typeof(Icon),
                declaringType: typeof(IconView),
                defaultValue: null);

        public Icon Icon { get => (Icon)GetValue(IconProperty); set => SetValue(IconProperty, value); }

        public IconView()
		{
            SetBinding(SourceProperty, new MultiBinding()
            {
                Bindings =
                [
                    new Binding(nameof(Icon), source: this),
                    new Binding(nameof(Tinted), source: this),
                ],
                Converter = new CommandConverter(),
                ConverterParameter = new Func<object[], ImageSource>(o =>
                {
                    // Gives null when Icon is unset or Tinted is not a bool.
                    if (o[0] is not Icon icon || o[1] is not bool tinted)
                        return null;
                    // For example, Tinted true gives icon.TintedImage and false gives icon.Image.
                    return tinted ? icon.TintedImage : icon.Image;
                }),
            });
        }
    }
}

using Microsoft.Maui.Layouts;

namespace RensaZa.Views;

public class BindingView: View
{
	public static readonly BindableProperty ViewProperty = BindableProperty.Create(
		nameof(View), typeof(View), typeof(View),
		propertyChanged: (bindable, oldValue, newValue) =>
		{
			var container = (BindingView) bindable;
			// The parent must be a compatibility Layout<View>. Any other parent, or no parent yet,
			// makes this cast or the calls below fail.
			var layout = (Microsoft.Maui.Controls.Compatibility.Layout<View>) container.Parent;
			if (oldValue is View oldView)
			{
				oldView.RemoveBinding(IsVisibleProperty);
				oldView.RemoveBinding(HorizontalOptionsProperty);
				oldView.RemoveBinding(VerticalOptionsProperty);
				layout.Children!.Remove(oldView);
			}

			if (newValue is View newView)
			{
				newView.SetBinding(IsVisibleProperty, nameof(View.IsVisible));
				newView.SetBinding(MarginProperty, nameof(View.Margin));
				newView.SetBinding(View.HorizontalOptionsProperty, nameof(View.HorizontalOptions));
				newView.SetBinding(View.VerticalOptionsProperty, nameof(View.VerticalOptions));
				AbsoluteLayout.SetLayoutBounds(newView, AbsoluteLayout.GetLayoutBounds(container));
				AbsoluteLayout.SetLayoutFlags(newView, AbsoluteLayout.GetLayoutFlags(container));
				
				// Inserted just before this placeholder, so it takes the placeholder's place in
				// child order. The copied absolute bounds and flags give it the same area.
				layout.Children.Insert(layout.Children.IndexOf(container), newView);
			}
		});

	public View? View
	{
		get => (View?) GetValue(ViewProperty);
		set => SetValue(ViewProperty, value);
	}
}

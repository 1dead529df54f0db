/*
 * Placeholder that puts another view into its parent layout just before itself. When View is set,
 * any previous view has its bindings removed and is taken out of the layout. The new view gets its
 * visibility, margin and alignment bound to the placeholder, and copies its absolute-layout bounds
 * and flags.
 */
using Microsoft.Maui.Layouts;

namespace RensaZa.Views;

public class BindingView: View
{
	public static readonly BindableProperty ViewProperty = BindableProperty.Create(
		nameof(View), typeof(View), typeof(View),
		propertyChanged: (bindable, oldValue, newValue) =>
		{
			var container = (BindingView) bindable;
			// Throws if the parent is not a compatibility Layout<View>, so the placeholder must
			// already be inside one before View is assigned.
			var layout = (Microsoft.Maui.Controls.Compatibility.Layout<View>) container.Parent;
			if (oldValue is View oldView)
			{
				oldView.RemoveBinding(IsVisibleProperty);
				oldView.RemoveBinding(MarginProperty);
				oldView.RemoveBinding(HorizontalOptionsProperty);
				oldView.RemoveBinding(VerticalOptionsProperty);
				layout.Children!.Remove(oldView);
			}

			if (newValue is View newView)
			{
				// The view mirrors the placeholder, not its binding context.
				newView.SetBinding(IsVisibleProperty, new Binding(nameof(View.IsVisible), source: container));
				newView.SetBinding(MarginProperty, new Binding(nameof(View.Margin), source: container));
				newView.SetBinding(View.HorizontalOptionsProperty, new Binding(nameof(View.HorizontalOptions), source: container));
				newView.SetBinding(View.VerticalOptionsProperty, new Binding(nameof(View.VerticalOptions), source: container));
				// Bounds and flags are copied once, not bound, so later changes on the placeholder
				// do not reach the inserted view.
				AbsoluteLayout.SetLayoutBounds(newView, AbsoluteLayout.GetLayoutBounds(container));
				AbsoluteLayout.SetLayoutFlags(newView, AbsoluteLayout.GetLayoutFlags(container));
				
				// Inserting at the placeholder's own index shifts the placeholder one place right,
				// leaving the new view directly before it.
				layout.Children.Insert(layout.Children.IndexOf(container), newView);
			}
		});

	public View? View
	{
		get => (View?) GetValue(ViewProperty);
		set => SetValue(ViewProperty, value);
	}
}

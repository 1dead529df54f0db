/*
 * Header layout with bindable Text and HasBack values that reports taps through a single
 * ClickBehaviour attached in its constructor.
 */
using RensaZa.Utils.Behaviour;
using MR.Gestures;

namespace RensaZa.Views;

public partial class Header : MR.Gestures.AbsoluteLayout
{
	private readonly ClickBehaviour _clickBehaviour = new();
	public Header()
	{
		InitializeComponent();
		// Zoom is turned off on the behaviour before it is attached to the header.
		_clickBehaviour.UsesZoom = false;
        Behaviors.Add(_clickBehaviour);
	}

	public static readonly BindableProperty TextProperty =
		BindableProperty.Create(nameof(Text), typeof(string), typeof(Header));
	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	/// <summary>
	/// HasBack defaults to true when no value is set.
	/// </summary>
	public static readonly BindableProperty HasBackProperty =
		BindableProperty.Create(nameof(HasBack), typeof(bool), typeof(Header), true);
	public bool HasBack
	{
		get => (bool)GetValue(HasBackProperty);
		set => SetValue(HasBackProperty, value);
	}

	/// <summary>
	/// Subscriptions go straight onto the behaviour, so the header itself never raises this event.
	/// </summary>
	public event EventHandler<EventArgs> Clicked
	{
        add { _clickBehaviour.Clicked += value; }
        remove { _clickBehaviour.Clicked -= value; }
    }

    public event EventHandler<LongPressEventArgs> LongPressing
    {
		add { _clickBehaviour.LongPressing += value; }
		remove { _clickBehaviour.LongPressing -= value; }
	}
}

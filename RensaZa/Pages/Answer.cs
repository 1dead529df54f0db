/*
 * Pairs a fixed integer Id with a bindable boolean Value, so bound UI is notified when Value
 * changes; Value starts false unless the constructor gets one.
 */
using Microsoft.Maui.Controls;

namespace RensaZa.Pages
{
    public class Answer : BindableObject
    {
        public Answer(int id, bool value = false)
        {
            Id = id;
            Value = value;
        }
        public int Id { get; }

        public bool Value
        {
            get { return (bool)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(bool), typeof(Answer), false);
    }
}

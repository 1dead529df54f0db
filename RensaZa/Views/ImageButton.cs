/*
 * Image that acts as a button: its Clicked and LongPressing events are forwarded to a
 * ClickBehaviour that the constructor attaches.
 */
using RensaZa.Utils.Behaviour;
using MR.Gestures;

namespace RensaZa.Views
{
    public class ImageButton : MR.Gestures.Image
    {
        public event EventHandler<LongPressEventArgs> LongPressing
        {
            add { _clickBehaviour.LongPressing += value; }
            remove { _clickBehaviour.LongPressing -= value; }
        }

        public event EventHandler<EventArgs> Clicked
        {
            add { _clickBehaviour.Clicked += value; }
            remove { _clickBehaviour.Clicked -= value; }
        }

        /// <summary>
        /// The field is set before the constructor body runs, so the event accessors and
        /// Behaviors.Add use this same instance.
        /// </summary>
        private readonly ClickBehaviour _clickBehaviour = new();
        public ImageButton()
        {
            Behaviors.Add(_clickBehaviour);
        }

    }
}

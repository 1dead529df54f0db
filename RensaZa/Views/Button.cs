/*
 * Every Button created this way gets a ZoomTapBehaviour in its constructor.
 */
using RensaZa.Utils.Behaviour;

namespace RensaZa.Views
{
    public class Button : Microsoft.Maui.Controls.Button
    {
        public Button()
        {
            Behaviors.Add(new ZoomTapBehaviour());
        }
    }
}

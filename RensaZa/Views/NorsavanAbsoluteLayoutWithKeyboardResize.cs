/*
 * Empty subclass of the gestures library's AbsoluteLayout, adding no members.
 */
using MR.Gestures;

namespace RensaZa.Views;

public class NorsavanAbsoluteLayoutWithKeyboardResize : MR.Gestures.AbsoluteLayout
{
}

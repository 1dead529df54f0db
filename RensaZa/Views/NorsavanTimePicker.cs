/*
 * Empty TimePicker subclass that adds no members or behavior of its own.
 */
namespace RensaZa.Views;

public class NorsavanTimePicker: TimePicker
{
}

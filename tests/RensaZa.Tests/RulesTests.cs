/*
 * Checks three shared rules. A ValidationLayout using OnFocusLostAutoClear shows the route-name
 * error once its empty entry loses focus. A Distance whose AlreadyDriven is set to null keeps null
 * and fails data-annotation validation. GroupTo splits a sequence into consecutive chunks of the
 * given size.
 */
using System.ComponentModel.DataAnnotations;
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Views;

namespace RensaZa.Tests;

/// <summary>Rules of the shared helpers: a drive's fields and their validation, grouping.</summary>
public class RulesTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    [Fact]
    public void A_field_validated_on_leaving_shows_its_error_when_left_with_invalid_input()
    {
        // The views and bindable properties are built and changed on the UI thread, so the whole
        // body runs through Phone.Ui.Invoke.
        Phone.Ui.Invoke(() =>
        {
            var entry = new Entry { Text = "" };
            var layout = new ValidationLayout { ValidationStrategy = ValidationStrategy.OnFocusLostAutoClear, ValidationProperty = DrivingRecord.TrackNameProperty, Content = entry };
            ((IView)entry).IsFocused = true;
            ((IView)entry).IsFocused = false;
            // The error is expected only after focus is set and then cleared, the transition this
            // strategy validates on.
            Assert.True(layout.HasError);
            Assert.Equal("Bitte Fahrstrecke angeben", layout.ErrorText);
        });
    }

    [Fact]
    public void A_cleared_reading_is_null_in_the_model_and_then_required()
    {
        Phone.Ui.Invoke(() =>
        {
            var distance = new Distance(12000, 12035) { AlreadyDriven = null };
            Assert.Null(distance.AlreadyDriven);
            // With validateAllProperties true, Validator checks every attribute, not only
            // Required.
            Assert.False(Validator.TryValidateObject(distance, new ValidationContext(distance), null, true));
        });
    }

    [Fact]
    public void Grouping_keeps_every_item_in_groups_of_the_given_size()
    {
        // Five items in groups of two give [1,2], [3,4], [5]: the remainder forms a shorter last
        // group and no item is lost.
        Assert.Equal([[1, 2], [3, 4], [5]], Enumerable.Range(1, 5).GroupTo(2).Select(group => group.ToList()).ToList());
    }
}

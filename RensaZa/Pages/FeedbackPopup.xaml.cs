/*
 * Shows a popup that collects a 1-to-5 rating and an optional comment for one feedback category,
 * then posts them as JSON to a web service. The constructor splits a "code/label" string into the
 * two category properties and binds the popup to itself. The send handler checks the rating range,
 * blocks repeat sends and calls DatenÜbermitteln. DatenÜbermitteln marks the parent page busy,
 * posts a UserRating and reports the result in toasts. The cancel handler asks the parent page for
 * confirmation before discarding anything already entered.
 */
using CommunityToolkit.Maui.Views;
using RensaZa.Utils;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace RensaZa.Pages;

public partial class FeedbackPopup : Popup
{
    /// <summary>
    /// Maps a rating to a color by passing r - 1 and the array length (5) to Tools.Mod, so a rating
    /// of 1 starts from index 0.
    /// </summary>
    public static readonly Func<int, Color> GetRatingColor = r => RatingColors[Tools.Mod(r - 1, RatingColors.Length)];
    public static readonly BindableProperty RatingValueProperty = BindableProperty.Create(nameof(RatingValue), typeof(int), typeof(FeedbackPopup), 0, BindingMode.TwoWay);

    /// <summary>
    /// Backing BindableProperty for the <see cref="Comment"/> property.
    /// </summary>
    public static readonly BindableProperty CommentProperty = BindableProperty.Create(nameof(Comment), typeof(string), typeof(FeedbackPopup), string.Empty, BindingMode.TwoWay);

    /// <summary>
    /// Backing BindableProperty for the <see cref="FeedbackTypeCode"/> property.
    /// </summary>
    public static readonly BindableProperty TypProperty = BindableProperty.Create(nameof(FeedbackTypeCode), typeof(int), typeof(FeedbackPopup), 10, BindingMode.TwoWay);

    /// <summary>
    /// Backing BindableProperty for the <see cref="FeedbackType"/> property.
    /// </summary>
    public static readonly BindableProperty FeedbackProperty = BindableProperty.Create(nameof(FeedbackType), typeof(string), typeof(FeedbackPopup), string.Empty, BindingMode.TwoWay);

    private readonly StartPage _parentPage;
    /// <summary>
    /// Set while a send is running so a second tap is ignored; it is cleared only on failure,
    /// because success closes the popup.
    /// </summary>
    private bool _isSendingFeedback;

    private static Color[] RatingColors { get; } = [Colors.Red, Colors.Orange, Colors.Gold, Colors.YellowGreen, Colors.LimeGreen];

    private static NotificationManager NotificationManager => NotificationManager.Inst;
    private static CtPreferences CtPreferences => CtPreferences.Instance;

    public int RatingValue
    {
        get => (int)GetValue(RatingValueProperty);
        set => SetValue(RatingValueProperty, value);
    }

    public string Comment
    {
        get => (string)GetValue(CommentProperty);
        set => SetValue(CommentProperty, value);
    }

    public int FeedbackTypeCode
    {
        get => (int)GetValue(TypProperty);
        set => SetValue(TypProperty, value);
    }

    public string FeedbackType
    {
        get => (string)GetValue(FeedbackProperty);
        set => SetValue(FeedbackProperty, value);
    }

    public FeedbackPopup(StartPage parentPage, string typeDescription)
    {
        // Expects a string such as "3/label"; a non-numeric code makes int.Parse throw, and a
        // string without '/' leaves no type[1].
        var type = typeDescription.Split('/');
        FeedbackTypeCode = int.Parse(type[0]);
        FeedbackType = type[1];
        // Set before InitializeComponent so the XAML bindings resolve against this popup's own
        // bindable properties.
        BindingContext = this;
        InitializeComponent();
        _parentPage = parentPage;
    }


    private async void Bewertung_abbrechen(object sender, EventArgs e)
    {
        // Confirmation is asked only when a rating or comment has been entered; an untouched popup
        // closes at once.
        if (RatingValue != 0 || !string.IsNullOrEmpty(Comment))
            if (!await _parentPage.ShowAlert("Verwerfen?", "Möchten Sie die Bewertung wirklich verwerfen?", "Ja", "Nein"))
                return;

        await CloseAsync();
    }

    /// <summary>
    /// Event handler for the send button click event.
    /// </summary>
    private async void Bewertung_senden(object sender, EventArgs e)
    {
        if (_isSendingFeedback) return;
        var rating = RatingValue;
        // A rating of 0 (the default) or any value outside 1 to 5 gets a toast asking for a
        // rating, and nothing is sent.
        if (rating is >= 1 and <= 5)
        {


            _isSendingFeedback = true;
            if (!await DatenÜbermitteln())
            {
                _isSendingFeedback = false;
                return;
            }

            await CloseAsync();
        }
        else
            await NotificationManager.ShowToast("Bitte bewerten Sie Ihre letzte Fahrlektion von 1 (Schlecht) bis 5 (Sehr gut)");
    }

    /// <summary>
    /// Returns true only when the HTTP status is a success and the body is exactly "OK"; every
    /// other outcome shows a toast and returns false.
    /// </summary>
    public async Task<bool> DatenÜbermitteln()
    {
        try
        {
            _parentPage.IsPageBusy = true;
            var rating = new UserRating
            {
                Ticket = CtPreferences.Ticket,
                Art = FeedbackTypeCode,
                Rating = RatingValue,
                Note = Comment
            };
            using var httpClient = new HttpClient();
            var content = new StringContent(JsonConvert.SerializeObject(rating), System.Text.Encoding.UTF8, "application/json");
            var httpResponse = await httpClient.PostAsync(@"https://feedback.example/lifephpservices/prod/ctofb_insert_bewertung.php", content);
            if (httpResponse.IsSuccessStatusCode)
            {
                var body = await httpResponse.Content.ReadAsStringAsync();
                if (body == "OK")
                {
                    await NotificationManager.ShowToast("Feedback gesendet");
                    return true;
                }

                await NotificationManager.ShowToast("Feedback konnte nicht gesendet werden");

            }
            else await NotificationManager.ShowToast("Fehler beim Senden der Daten.");
        }
        catch (Exception ex)
        {
            LogUtils.Log(ex.ToString());
            await NotificationManager.ShowToast("Fehler beim Senden der Daten");
        }
        finally
        {
            // Runs on every path, including exceptions, so the parent page never stays marked
            // busy.
            _parentPage.IsPageBusy = false;
        }
        return false;
    }

    /// <summary>
    /// Request body for the web service; each field is serialized under the name given in its
    /// JsonProperty attribute.
    /// </summary>
    public class UserRating
    {
        [JsonProperty("Anmerkung")] public string Note;
        [JsonProperty("Bewertung")] public int Rating;
        [JsonProperty("Art")] public int Art;
        [JsonProperty("TAN")] public string Ticket;
        [JsonProperty("pw")] public string Password = "<service-password>";
    }
}

/*
 * Lets the user toggle four numbered answers and send them as a vote. Each tap flips one Answer
 * and refreshes HasAnswered. Submit checks that at least one answer is chosen, posts the choices
 * as JSON together with the stored ticket, and then clears the selection. A header tap, the back
 * button and a right swipe each pop the page.
 */
using System.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using RensaZa.Model;
using RensaZa.Utils;
using MR.Gestures;

using RensaZa.Utils.Api;
using Newtonsoft.Json;

namespace RensaZa.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class QrIdPage : PageBase
{
    /// <summary>
    /// JSON body for the vote request; the JsonProperty attributes set the wire key names, which
    /// differ from the C# property names.
    /// </summary>
    public class AnswersMessage
    {
        [JsonProperty("Antworten")]
        public string Answers { get; set; }

        [JsonProperty("TAN")]
        public string Ticket { get; set; }

        [JsonProperty("pw")]
        public string Password { get; set; } = "PASSWORD_PLACEHOLDER";
    }

    public QrIdPage()
    {
        InitializeComponent();
    }

    public static readonly BindableProperty AnswersProperty =
        BindableProperty.Create(
            nameof(Answers),
            typeof(Answer[]),
            typeof(QrIdPage),
            propertyChanged: null,
            defaultBindingMode: BindingMode.OneWay,
            defaultValueCreator: _ =>
            {
                // The creator runs once for each page instance, so every page gets its own four
                // answers numbered 1 to 4, all unselected.
                var answers = new Answer[4];
                for (var i = 0; i < answers.Length; i++)
                {
                    answers[i] = new Answer(i + 1, false);
                }

                return answers;
            });

    public Answer[] Answers
    {
        get => (Answer[])GetValue(AnswersProperty);
        set => SetValue(AnswersProperty, value);
    }

    /// <summary>
    /// Each selector maps an answer's selected flag to a color, so the XAML can style selected and
    /// unselected answers differently.
    /// </summary>
    public static Func<bool, Color> GetAnswerTextColor => b => b
        ? Colors.Green
        : Color.FromArgb("#7E7E7E");

    public static Func<bool, Color> GetAnswerForegroundColor => b => b
        ? Colors.Black
        : Color.FromArgb("#7E7E7E");

    public static Func<bool, Color> GetAnswerBackgroundColor => b => b
        ? Colors.Green
        : Colors.White;

    /// <summary>
    /// This is a computed property that raises no change event of its own, so every place that
    /// changes an Answer must call OnPropertyChanged(nameof(HasAnswered)).
    /// </summary>
    public bool HasAnswered => Answers.Any(a => a.Value);

    void HeaderClicked(object sender, EventArgs e)
    {
        PopAsync();
    }

    void BackClicked(object sender, EventArgs e)
    {
        PopAsync();
    }

    void PageSwiped(object sender, SwipeEventArgs e)
    {
        if (Tools.NorsavanDirection(e) == Direction.Right)
        {
            PopAsync();
        }
    }

    async void SubmitClicked(object sender, EventArgs e)
    {
        if (!HasAnswered)
        {
            await NotificationManager.ShowToast("Absenden nicht möglich. Es muss mindestens eine Antwort ausgewählt werden");
            return;
        }

        // This call is not awaited. The async method builds the answer string before its first
        // await, so the reset below cannot blank the answers it sends.
        RunCVV_InsertVote();

        foreach (var answer in Answers)
        {
            answer.Value = false;
        }

        OnPropertyChanged(nameof(HasAnswered));
    }

    async void RunCVV_InsertVote()
    {
        IsBusy = true;
        try
        {
            // Answers are encoded in order as one letter each: for example, selections true,
            // false, true, false become "TFTF".
            var data = new AnswersMessage
            {
                Ticket = CtPreferences.Ticket,
                Answers = string.Join("", Answers.Select(a => a.Value ? "T" : "F"))
            };
            var json = JsonConvert.SerializeObject(data);

            using var client = new HttpClient();
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var responseMessage = await client.PostAsync(
                "https://votes.example/cvphpservices/prod/cvv_insertvote.php",
                content);

            var responseString = await responseMessage.Content.ReadAsStringAsync();

            // Only the exact body "OK" counts as success; any other text, including an error
            // status with any body, shows the failure toast.
            if (responseString == "OK")
            {
                await NotificationManager.ShowToast("Voting gesendet");
            }
            else
            {
                await NotificationManager.ShowToast("Fehler beim senden der Daten");
                return;
            }
        }
        catch (Exception ex)
        {
            LogUtils.Log(ex.ToString());
            await NotificationManager.ShowToast("Fehler beim Senden der Daten");
        }
        finally
        {
            IsBusy = false;
        }
    }

    void AnswerClicked(object sender, EventArgs eventArgs)
    {
        // The tapped view's BindingContext is expected to be an Answer; taps from any other view
        // are ignored.
        if (((sender as VisualElement)?.BindingContext) is not Answer answer)
        {
            return;
        }

        answer.Value = !answer.Value;

        OnPropertyChanged(nameof(HasAnswered));
    }
}

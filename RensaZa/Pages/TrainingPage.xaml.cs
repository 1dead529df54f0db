/*
 * Drives a web view through two phases. Loading the login address ends in the first Navigated,
 * which marks the page as signed in and switches to the training address. After that, any
 * navigation outside the training address, or a right swipe, pops the page.
 */
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Api;
using MR.Gestures;

namespace RensaZa.Pages;

/// <summary>
/// The portal's training area: the web view signs in first, then shows the training pages and
/// closes when the user leaves them.
/// </summary>
public partial class TrainingPage : PageBase
{
    /// <summary>
    /// This is false until the first page has finished loading, which is the result of the sign-in.
    /// </summary>
    private bool _isLoggedIn;
    public static readonly BindableProperty CurrentUrlProperty = BindableProperty.Create(nameof(CurrentUrl), typeof(string), typeof(TrainingPage));

    public string CurrentUrl
    {
        get => (string)GetValue(CurrentUrlProperty);
        set => SetValue(CurrentUrlProperty, value);
    }

    public TrainingPage(Credential credential)
    {
        CurrentUrl = RensaZaEndpoints.HomepageWithLogin(credential);
        InitializeComponent();
        // The page stays busy until the first Navigated.
        IsBusy = true;
    }

    private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
    {
        IsBusy = false;
        if (_isLoggedIn)
            return;

        _isLoggedIn = true;
        CurrentUrl = RensaZaEndpoints.TrainingPage;
    }

    private async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        IsBusy = true;
        // Before sign-in, redirects are let through; afterwards, for example, a link to /messages
        // does not start with the training address and closes the page.
        if (_isLoggedIn && !e.Url.StartsWith(RensaZaEndpoints.TrainingPage))
        {
            await PopAsync();
        }
    }

    /// <summary>
    /// A swipe to the right pops the page, as a back gesture would.
    /// </summary>
    private async void PageSwiped(object sender, SwipeEventArgs e)
    {
        if (Tools.NorsavanDirection(e) == Direction.Right)
        {
            await PopAsync();
        }
    }
}

/*
 * Shows an external address in a WebView with every screen orientation allowed, and marks the page
 * busy from navigation start until navigation ends. Back presses and right swipes step back
 * through web history, then pop the page.
 */
using RensaZa.Utils;

namespace RensaZa.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ExternalWebPage : PageBase
{
    public static readonly BindableProperty CurrentUrlProperty = BindableProperty.Create(nameof(CurrentUrl), typeof(string), typeof(ExternalWebPage));

    public string CurrentUrl
    {
        get { return (string)GetValue(CurrentUrlProperty); }
        set { SetValue(CurrentUrlProperty, value); }
    }

    private readonly string _initialUrl;

    public ExternalWebPage(Uri uri)
    {
        // _initialUrl keeps the starting string so that back handling can tell when the user has
        // returned to it.
        CurrentUrl = _initialUrl = uri.ToString();

        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        ((App)Application.Current).CurrentOrientation = ScreenOrientation.All;
        base.OnAppearing();
    }

    private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
    {
        IsBusy = false;
    }

    protected override bool OnBackButtonPressed()
    {
        // Trailing slashes are trimmed, so "x/" and "x" count as the same start page.
        if (CurrentUrl.TrimEnd('/') == _initialUrl.TrimEnd('/') || !WebView.CanGoBack)
        {
            PopAsync();
            return true;
        }
        else
        {
            WebView.GoBack();
            return true;
        }
    }

    private void WebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
		IsBusy = true;
	}

    private void PageSwiped(object sender, MR.Gestures.SwipeEventArgs e)
    {
        // A right swipe reuses the back-button logic, and its return value is ignored.
        if (e.NorsavanDirection() == MR.Gestures.Direction.Right)
            OnBackButtonPressed();
    }
}

/*
 * Shows a web page that starts at an address built from a credential. Once the first navigation
 * finishes, it switches CurrentUrl to the messages address. After that it closes itself when
 * navigation leaves that address or on a right swipe, and pushes that arrive while it is on screen
 * reload the view.
 */
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Api;
using MR.Gestures;

namespace RensaZa.Pages;

public partial class MessagesPage : PageBase
{
	private bool _isLoggedIn;
	public static readonly BindableProperty CurrentUrlProperty = BindableProperty.Create(nameof(CurrentUrl), typeof(string), typeof(MessagesPage));
	public string CurrentUrl
	{
		get => (string)GetValue(CurrentUrlProperty);
		set => SetValue(CurrentUrlProperty, value);
	}

    public MessagesPage(Credential credential)
	{
		CurrentUrl = RensaZaEndpoints.HomepageWithLogin(credential);
        InitializeComponent();
        // IsBusy stays true until the first Navigated event clears it.
        IsBusy = true;
    }

    private void NotificationManagerMessageReceived(object source, Plugin.Firebase.CloudMessaging.EventArgs.FCMNotificationReceivedEventArgs fcmNotificationReceivedEventArgs)
    {
        // A push reloads the view only while CurrentUrl starts with the messages address.
        if (CurrentUrl.StartsWith(RensaZaEndpoints.MessagesPage))
        {
            WebView.Reload();
        }
    }

    protected override void OnAppearing()
    {
        ((App)Application.Current).CurrentOrientation = Utils.ScreenOrientation.All;
        // Only the page on screen reloads on a push; a closed page is let go.
        NotificationManager.MessageReceived += NotificationManagerMessageReceived;
        
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        NotificationManager.MessageReceived -= NotificationManagerMessageReceived;
        base.OnDisappearing();
    }


    private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
    {
        IsBusy = false;

        // Only the first finished navigation switches to the messages address; later ones just
        // clear the busy flag.
        if (_isLoggedIn)
            return;
        
        _isLoggedIn = true;
        CurrentUrl = RensaZaEndpoints.MessagesPage;
    }

    private async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        IsBusy = true;

        // Before that switch any address is allowed; after it, leaving the messages address closes
        // the page.
        if (_isLoggedIn && !e.Url.Contains(RensaZaEndpoints.MessagesPage))
        {
            await PopAsync();
        }
    }

    private async void PageSwiped(object sender, SwipeEventArgs e)
    {
        if (Tools.NorsavanDirection(e) == Direction.Right)
        {
            await PopAsync();
        }
    }
}

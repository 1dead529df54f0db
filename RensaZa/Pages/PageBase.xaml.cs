/*
 * A MAUI base page that waits until its Content is set and then applies safe-area padding, binds
 * its Padding to window insets and, when the root is an AbsoluteLayout, overlays a dimming layer
 * and a spinner driven by IsBusy. The same AbsoluteLayout is kept to host the Syncfusion popups
 * created by ShowAlert. ShowAlert chains alerts through a shared task, so a new alert first waits
 * for the cleanup delay started when the previous one closed. The navigation helpers run pushes
 * and pops on the dispatcher and log failures instead of throwing. A per-page Lifecycle object
 * records whether the page is running, and both the Appearing/Disappearing events and the
 * OnStart/OnResume/OnSleep hooks update it.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RensaZa.Utils;
using RensaZa.Utils.Api;
using RensaZa.Utils.Converter;
using RensaZa.Utils.DependencyService;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Syncfusion.Maui.Popup;

namespace RensaZa.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PageBase : ContentPage
{
    public bool ApplyWindowInsets
    {
        get => (bool)GetValue(ApplyWindowInsetsProperty);
        set => SetValue(ApplyWindowInsetsProperty, value);
    }

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    private AbsoluteLayout _contentLayout;

    public static readonly BindableProperty ApplySafeAreaEffectProperty = BindableProperty.Create(
        nameof(ApplySafeAreaEffect), typeof(bool), typeof(PageBase), true, BindingMode.TwoWay);


    /// <summary>
    /// The default value creator gives each page its own Lifecycle instance rather than one shared
    /// default object.
    /// </summary>
    public static readonly BindableProperty LifecycleProperty = BindableProperty.Create(nameof(Lifecycle),
        typeof(Lifecycle), typeof(PageBase), default,
        BindingMode.TwoWay, null, null, null, null, _ => new Lifecycle());

    public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(
        nameof(IsBusy), typeof(bool), typeof(PageBase), false, BindingMode.TwoWay);

    public static readonly BindableProperty ApplyWindowInsetsProperty = BindableProperty.Create(
        nameof(ApplyWindowInsets), typeof(bool), typeof(PageBase), true, BindingMode.TwoWay);

    /// <summary>
    /// True gives the darker gray (62, 62, 62) and false gives the lighter gray (125, 125, 125).
    /// </summary>
    public static readonly Func<bool, Color> GetBackgroundColor = b => b ? Color.FromRgb(62, 62, 62) : Color.FromRgb(125, 125, 125);
    /// <summary>
    /// This starts out completed, so the first ShowAlert continues at once; each Hide replaces it
    /// with that alert's removal task.
    /// </summary>
    private Task _alertDebounce = Task.CompletedTask;

    public PageBase()
    {
        NavigationPage.SetHasNavigationBar(this, false);

        InitializeComponent();
        PropertyChanged += OnPropertyChanged;

        // These handlers keep Lifecycle.IsRunning true only while the page is shown.
        Appearing += (_, _) => { Lifecycle.IsRunning = true; };
        Disappearing += (_, _) => { Lifecycle.IsRunning = false; };
    }

    public AuthenticationManager AuthenticationManager => AuthenticationManager.Inst;
    public NotificationManager NotificationManager => NotificationManager.Inst;
    public WindowInsetsProvider WindowInsetsProvider => WindowInsetsProvider.Inst;
    public CtPreferences CtPreferences => CtPreferences.Instance;

    public Lifecycle Lifecycle
    {
        get => (Lifecycle)GetValue(LifecycleProperty);
        set => SetValue(LifecycleProperty, value);
    }

    public bool ApplySafeAreaEffect
    {
        get => (bool)GetValue(ApplySafeAreaEffectProperty);
        set => SetValue(ApplySafeAreaEffectProperty, value);
    }


    private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a change of Content triggers the setup below; every other property change is
        // ignored.
        if (e.PropertyName != "Content") return;

        if (Content == null)
        {
            return;
        }

        if (ApplySafeAreaEffect)
        {
            DependencyService.Get<ICrossPlatform>().ApplySafeAreaPaddingEffect(Content, true);
        }

        if (ApplyWindowInsets)
        {
            //This is sadly needed. "WindowInsetsProvider.Insets" does not get updated while "this" is not visible to the user.
            SetBinding(PaddingProperty, new Binding("Insets", source: WindowInsetsProvider));
        }


        // Without an AbsoluteLayout root, no overlay is added and _contentLayout stays unset, so
        // ShowAlert's null-conditional Add leaves its popup out of the tree.
        if (Content is not AbsoluteLayout layout)
        {
            NotificationManager.ShowToast("AbsolutLayout must be the root layout. Cannot initialize PageBase");
            return;
        }


        // The All flags with bounds (0, 0, 1, 1) make the dimming layer cover the whole layout.
        // The IsBusy binding has no explicit source, so it resolves against the inherited
        // BindingContext.
        var dim = new StackLayout();
        AbsoluteLayout.SetLayoutFlags(dim, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(dim, new Rect(0, 0, 1, 1));
        dim.SetBinding(IsVisibleProperty, "IsBusy");
        dim.BackgroundColor = Colors.Black;
        dim.Opacity = 0.5;

        var loadingIndicator = new ActivityIndicator()
        {
            Color = Colors.White,
        };
        AbsoluteLayout.SetLayoutFlags(loadingIndicator, AbsoluteLayoutFlags.PositionProportional);
        // The proportional position (0.5, 0.5) centres the spinner, and the size stays a fixed 60
        // by 60.
        AbsoluteLayout.SetLayoutBounds(loadingIndicator, new Rect(0.5, 0.5, 60, 60));
        loadingIndicator.SetBinding(IsVisibleProperty, "IsBusy");
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");

        // These are added after the existing children, so they draw on top of the page content.
        layout.Children.Add(dim);
        layout.Children.Add(loadingIndicator);
        _contentLayout = layout;
    }

    public async Task<bool> ShowAlert(string title = "", string message = "", string accept = "", string decline = "")
    {
        // Waits for the previous alert's delayed removal before building a new popup.
        await _alertDebounce;

        var popup = new SfPopup();
        var tcs = new TaskCompletionSource<bool>();


        popup.HeaderTitle = title ?? "";
        popup.Message = message ?? "";
        popup.AcceptButtonText = accept ?? "";
        popup.DeclineButtonText = decline ?? "";

        popup.OverlayMode = PopupOverlayMode.Blur;
        popup.AnimationMode = PopupAnimationMode.Zoom;
        popup.AnimationDuration = 250;
        popup.PopupStyle = new PopupStyle { HeaderFontSize = 16 };
        popup.HeaderHeight = 80;
        popup.WidthRequest = 300;
        popup.HeightRequest = 300;
        popup.AutoSizeMode = PopupAutoSizeMode.None;
        // A null, empty or whitespace decline text gives a single-button popup.
        popup.AppearanceMode = string.IsNullOrWhiteSpace(popup.DeclineButtonText)
            ? PopupButtonAppearanceMode.OneButton
            : PopupButtonAppearanceMode.TwoButton;
        popup.ShowFooter = true;
        // The header is shown only when a non-blank title was given.
        popup.ShowHeader = !string.IsNullOrWhiteSpace(popup.HeaderTitle);
        popup.IsOpen = true;


        // Closes the popup and completes the awaited result at once. The popup itself is removed
        // from the layout on the UI thread 300 ms later, and that delayed task becomes the new
        // debounce.
        void Hide(bool result)
        {
            popup.IsOpen = false;
            _alertDebounce = Task.Run(async () =>
            {
                //This is needed because on iOS the popup freezes after being closed. I have not figured out yet why this happens, probably a Bug in SyncFusion
                await Task.Delay(300);
                Dispatcher.Dispatch(() => { _contentLayout?.Children.Remove(popup); });
            });

            tcs.SetResult(result);
        }

        // Accept resolves the alert to true and decline resolves it to false.
        popup.AcceptCommand = new RelayCommand(() => Hide(true));
        popup.DeclineCommand = new RelayCommand(() => Hide(false));
        _contentLayout?.Children.Add(popup);

        return await tcs.Task;
    }


    /// <summary>
    /// Fire-and-forget: this returns before the push happens and does nothing if there is no
    /// current Application. IsBusy shows the overlay only while the push is awaited.
    /// </summary>
    public void PushAsync(Page p)
    {
        var application = Application.Current;
        if (application == null) return;

        // Calling PushAsync on Main does not work for some reason
        _ = application.Dispatcher.DispatchAsync(async () =>
        {
            try
            {
                IsBusy = true;
                await Navigation.PushAsync(p, false);
            }
            catch (Exception e)
            {
                LogUtils.Log($"PushAsyncException:{p};{e}");
            }
            finally
            {
                IsBusy = false;
            }
        });
    }

    /// <summary>
    /// This awaitable variant calls the builder on the dispatcher inside the try, so exceptions
    /// thrown while constructing the page are also logged rather than rethrown.
    /// </summary>
    public async Task PushAsync(Func<Page> pageBuilder)
    {
        await Dispatcher.DispatchAsync(async () =>
        {
            try
            {
                IsBusy = true;
                await Navigation.PushAsync(pageBuilder(), false);
            }
            catch (Exception e)
            {
                LogUtils.Log($"PushAsyncException: {e}");
                Console.WriteLine(e);
            }
            finally
            {
                IsBusy = false;
            }
        });
    }

    /// <summary>
    /// Unlike the push helpers, this leaves IsBusy unchanged and logs any exception instead of
    /// propagating it.
    /// </summary>
    protected async Task PopAsync()
    {
        await Dispatcher.DispatchAsync(async () =>
        {
            try
            {
                await Navigation.PopAsync(false);
            }
            catch (Exception e)
            {
                LogUtils.Log(e.ToString());
            }
        });
    }


    /// <summary>
    /// Static pass-through to the platform service's three-button alert; it does not use the popup
    /// machinery or the debounce.
    /// </summary>
    public static Task<string> ShowAlert3(string title, string message, string firstButton, string secondButton,
        string cancel)
    {
        return DependencyService.Get<ICrossPlatform>()
            .ShowAlert3(title, message, firstButton, secondButton, cancel);
    }

    /// <summary>
    /// These let outside code run the protected appearing and disappearing hooks.
    /// </summary>
    public void CallOnAppearing() => OnAppearing();

    public void CallOnDisappearing() => OnDisappearing();

    /// <summary>
    /// Overrides of these hooks should call the base method, because it is what keeps
    /// Lifecycle.IsRunning in step.
    /// </summary>
    public virtual void OnStart()
    {
        Lifecycle.IsRunning = true;
    }

    public virtual void OnResume()
    {
        Lifecycle.IsRunning = true;
    }

    public virtual void OnSleep()
    {
        Lifecycle.IsRunning = false;
    }
}

/// <summary>
/// Holds the running flag as a bindable property, so bindings can observe when the owning page
/// starts or stops running.
/// </summary>
public class Lifecycle : BindableObject
{
    public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning),
        typeof(bool), typeof(Lifecycle), false, BindingMode.TwoWay);

    public bool IsRunning
    {
        get => (bool)GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }
}

// Stand-in for the phone: the platform pieces MAUI leaves to its host – permission answers,
// alert and action-sheet display, the web view and the map view.
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Plugin.BLE.Abstractions.Contracts;

namespace RensaZa.Device;

/// <summary>Answers MAUI's permission checks and requests from the device's permission settings.</summary>
internal static class PermissionAnswers
{
    public static Handset? Phone;

    public static void Install()
    {
        var harmony = new Harmony("rensaza.device.permissions");
        var type = typeof(Permissions.BasePlatformPermission);
        var prefix = new HarmonyMethod(typeof(PermissionAnswers).GetMethod(nameof(Answer), BindingFlags.Static | BindingFlags.NonPublic));
        harmony.Patch(type.GetMethod(nameof(Permissions.BasePermission.CheckStatusAsync)), prefix);
        harmony.Patch(type.GetMethod(nameof(Permissions.BasePermission.RequestAsync)), prefix);
    }

    /// <summary>
    /// Returning false keeps Harmony from running the original method, so every check and request
    /// is answered at once from the device's table, keyed by permission class name, without the
    /// prompt Android shows on a request.
    /// </summary>
    private static bool Answer(object __instance, ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(Phone?.PermissionOf(__instance.GetType().Name) ?? PermissionStatus.Granted);
        return false;
    }
}

/// <summary>Receives the alerts and action sheets the window's pages ask for.</summary>
public class AlertReceiver : DispatchProxy
{
    internal Handset Phone = null!;

    public static void Attach(Window window, Handset phone)
    {
        var subscription = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
        var receiver = (AlertReceiver)DispatchProxy.Create(subscription, typeof(AlertReceiver));
        receiver.Phone = phone;
        var manager = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        manager.GetType().GetField("_subscription", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(manager, receiver);
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (args?.Length > 1 && args[1] is AlertArguments or ActionSheetArguments)
            Phone.OpenDialog(args[1]!);
        return null;
    }
}

/// <summary>The page a web view shows: its address, text and links.</summary>
public class WebPage
{
    public string Url { get; init; } = "";
    public string Text { get; init; } = "";
    public List<(string Text, string Href)> Links { get; init; } = new();
}

/// <summary>The phone's web view: loads the source with the phone's cookies and reports navigation.</summary>
public class PhoneWebViewHandler : ViewHandler<WebView, WebPage>
{
    public static readonly PropertyMapper<WebView, PhoneWebViewHandler> Mapper = new(ViewMapper)
    {
        [nameof(IWebView.Source)] = (handler, view) => handler.Load((view.Source as UrlWebViewSource)?.Url, WebNavigationEvent.NewPage)
    };

    public static readonly CommandMapper<WebView, PhoneWebViewHandler> Commands = new(ViewCommandMapper)
    {
        [nameof(IWebView.Reload)] = (handler, _, _) => handler.Load(handler.Page?.Url, WebNavigationEvent.Refresh)
    };

    public PhoneWebViewHandler() : base(Mapper, Commands) { }

    public WebPage? Page { get; private set; }

    protected override WebPage CreatePlatformView() => new();

    /// <summary>The user follows a link of the page.</summary>
    public void Follow(string href) => Load(new Uri(new Uri(Page?.Url ?? href), href).ToString(), WebNavigationEvent.NewPage);

    private void Load(string? url, WebNavigationEvent kind)
    {
        if (string.IsNullOrEmpty(url)) return;
        var view = VirtualView;
        var dispatcher = view.Dispatcher;
        Task.Run(async () =>
        {
            if (await dispatcher.DispatchAsync(() => ((IWebView)view).Navigating(kind, url))) return;
            WebNavigationResult result;
            try
            {
                // The phone's cookie store keeps the web view's sign-in until the app clears it.
                using var response = await new HttpClient(new HttpClientHandler { CookieContainer = Android.Webkit.CookieManager.Cookies }).GetAsync(url);
                var html = await response.Content.ReadAsStringAsync();
                Page = Parse(response.RequestMessage?.RequestUri?.ToString() ?? url, html);
                result = response.IsSuccessStatusCode ? WebNavigationResult.Success : WebNavigationResult.Failure;
            }
            catch (Exception e)
            {
                Page = new WebPage { Url = url, Text = "Webseite nicht erreichbar: " + e.Message };
                result = WebNavigationResult.Failure;
            }
            await dispatcher.DispatchAsync(() => ((IWebView)view).Navigated(kind, url, result));
        });
    }

    private static WebPage Parse(string url, string html)
    {
        // Only anchors whose href is in double quotes are found as links.
        var links = Regex.Matches(html, "<a[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(m => (Text(m.Groups[2].Value), m.Groups[1].Value)).ToList();
        var body = Regex.Replace(html, "<(script|style|head)[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        body = Regex.Replace(body, "<a[^>]*>.*?</a>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return new WebPage { Url = url, Text = Text(body), Links = links };
    }

    private static string Text(string html) =>
        WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]+>", " "), "\\s+", " ")).Trim();
}

/// <summary>A training-ground gate in Bluetooth range: opens for its own key code only.</summary>
public class SimulatedGate : IDevice, IService, ICharacteristic
{
    private readonly Handset _phone;
    private readonly string _keycode;

    public SimulatedGate(Handset phone, string serialNumber, string keycode, Guid id)
    {
        _phone = phone;
        Name = serialNumber;
        _keycode = keycode;
        Id = id;
    }

    public Guid Id { get; }
    public string Name { get; }
    public int Openings { get; private set; }

    Guid IService.Id => Services.Gates.GateService;
    Guid ICharacteristic.Id => Services.Gates.KeyCharacteristic;

    public Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default) =>
        Task.FromResult<IService?>(id == Services.Gates.GateService ? this : null);

    public Task<ICharacteristic?> GetCharacteristicAsync(Guid id) =>
        Task.FromResult<ICharacteristic?>(id == Services.Gates.KeyCharacteristic ? this : null);

    public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        var accepted = System.Text.Encoding.UTF8.GetString(data) == _keycode;
        if (accepted) Openings++;
        _phone.ShowSystem(accepted ? $"Schranke {Name} öffnet sich" : $"Schranke {Name} bleibt zu (falscher Code)");
        return Task.FromResult(accepted);
    }
}

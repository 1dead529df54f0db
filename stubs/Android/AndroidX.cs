// Stand-in for AndroidX: notification builder and alert dialogs.
using Android.App;
using Android.Content;
using Android.Runtime;

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public const int PriorityHigh = 1;
        public const int DefaultAll = -1;
        public const int VisibilityPublic = 1;

        public class Style : Java.Lang.Object { }

        public class BigTextStyle : Style
        {
            public string? Text { get; private set; }
            public BigTextStyle BigText(string? text) { Text = text; return this; }
        }

        public class Builder : Java.Lang.Object
        {
            private string? _title, _text, _channel;
            private bool _autoCancel, _ongoing;
            private PendingIntent? _intent;

            public Builder(Context context, string channelId) => _channel = channelId;

            public Builder SetContentTitle(string? title) { _title = title; return this; }
            public Builder SetContentText(string? text) { _text = text; return this; }
            public Builder SetAutoCancel(bool autoCancel) { _autoCancel = autoCancel; return this; }
            public Builder SetOngoing(bool ongoing) { _ongoing = ongoing; return this; }
            public Builder SetPriority(int priority) => this;
            public Builder SetVibrate(long[] pattern) => this;
            public Builder SetDefaults(int defaults) => this;
            public Builder SetVisibility(int visibility) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetStyle(Style style) { if (style is BigTextStyle { Text: { } t }) _text = t; return this; }
            public Builder SetContentIntent(PendingIntent intent) { _intent = intent; return this; }
            public Builder SetTimeoutAfter(long milliseconds) => this;
            public Builder SetChannelId(string channelId) { _channel = channelId; return this; }

            public Notification Build() => new()
            {
                Title = _title, Text = _text, ChannelId = _channel, ContentIntent = _intent, AutoCancel = _autoCancel, Ongoing = _ongoing
            };
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity { }

    public class AlertDialog : Java.Lang.Object
    {
        private static readonly List<AlertDialog> Open = new();
        private readonly List<(string Text, EventHandler<DialogClickEventArgs> Handler, int Which)> _buttons = new();

        private AlertDialog(string? title, string? message)
        {
            Title = title;
            Message = message;
        }

        public string? Title { get; }
        public string? Message { get; }
        public IEnumerable<string> Buttons => _buttons.Select(b => b.Text);

        /// <summary>The dialogs on screen, oldest first.</summary>
        public static IReadOnlyList<AlertDialog> Showing
        {
            get { lock (Open) return Open.ToList(); }
        }

        public void Show()
        {
            lock (Open) Open.Add(this);
            Phone.Show($"Dialog: {Title}");
        }

        /// <summary>Raised when the dialog is dismissed without a button (back key, touch outside).</summary>
        public event EventHandler? CancelEvent;

        /// <summary>The user dismisses the newest dialog with the back key; false when none is shown.</summary>
        public static bool CancelNewest()
        {
            AlertDialog? dialog;
            lock (Open)
            {
                dialog = Open.LastOrDefault();
                if (dialog == null) return false;
                Open.Remove(dialog);
            }
            dialog.CancelEvent?.Invoke(dialog, EventArgs.Empty);
            return true;
        }

        /// <summary>The user presses the button with this text; false when there is none.</summary>
        public bool Press(string text)
        {
            var button = _buttons.FirstOrDefault(b => b.Text == text);
            if (button.Handler == null) return false;
            lock (Open) Open.Remove(this);
            button.Handler(this, new DialogClickEventArgs(button.Which));
            return true;
        }

        public class Builder : Java.Lang.Object
        {
            private string? _title, _message;
            private readonly List<(string, EventHandler<DialogClickEventArgs>, int)> _buttons = new();

            public Builder(Context? context) { }

            public Builder SetTitle(string? title) { _title = title; return this; }
            public Builder SetMessage(string? message) { _message = message; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _buttons.Add((text, handler, -1)); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _buttons.Add((text, handler, -2)); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { _buttons.Add((text, handler, -3)); return this; }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(_title, _message);
                dialog._buttons.AddRange(_buttons);
                return dialog;
            }
        }
    }
}

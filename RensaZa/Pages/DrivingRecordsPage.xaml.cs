/*
 * Shows the list of driving records together with a distance and trip summary split into three
 * fixed stages, and keeps both in step with server syncs. The constructor fills the page from the
 * data service's caches. OnAppearing subscribes to the sync-change event, starts a sync and
 * reloads from the data service, and OnDisappearing unsubscribes again. Taps on a record either
 * delete it or open it, and a shared flag lets only one of those handlers act per touch. Swiping
 * left opens a new or the running trip, and swiping right goes back.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using RensaZa.Database;
using RensaZa.Database.DataService;
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Converter;
using RensaZa.Utils.Tracking;
using RensaZa.Views;
using Microsoft.Maui.ApplicationModel.Communication;
using MR.Gestures;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.DataGrid;
using Syncfusion.Maui.ListView;
using Application = Microsoft.Maui.Controls.Application;

namespace RensaZa.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class DrivingRecordsPage : PageBase
    {
        /// <summary>
        /// Reset to false only by SfEffectsView_OnTouchDown, and set to true by the first of
        /// DeleteRecord or RecordClicked to act, so a single touch never both deletes and opens a
        /// record.
        /// </summary>
        private bool _touchHandled;

        public DrivingRecordsPage()
        {
            InitializeComponent();
            // Cached lists are used where they exist, so the page can fill without a fetch. Any
            // cache that is null falls back to a fetch for that list alone.
            RefreshData(true);
        }

        /// <summary>
        /// True selects the recording icon and the text leading to the current trip, and false
        /// selects the plus icon and the text for a new trip.
        /// </summary>
        public static readonly Func<bool, string> GetFabImageSource = b => b ? "fab_recording.png" : "fab_plus.png";
        public static readonly Func<bool, string> GetFabText = b => b ? "Zur aktuellen Fahrt" : "Neue Fahrt starten";

        /// <summary>
        /// Fahrten, welche angezeigt werden sollen
        /// </summary>
        public static readonly BindableProperty RecordsProperty = BindableProperty.Create(nameof(Records), typeof(ObservableCollection<SimpleDrivingRecord>), typeof(DrivingRecordsPage));

        /// <summary>
        /// 1000er Gruppierung innherhalb des Zeitraumes der angezeigten Fahrten
        /// </summary>
        public static readonly BindableProperty ThousandGroupsProperty = BindableProperty.Create(nameof(ThousandGroups), typeof(List<ThousandGroup>), typeof(DrivingRecordsPage), propertyChanged: (bindable, oldValue, newValue) => ((DrivingRecordsPage)bindable).OnPropertyChanged(nameof(CurrentThousandGroup)));

        /// <summary>
        /// Liste der Fahrten ist leer
        /// </summary>
        public static readonly BindableProperty RecordsEmptyProperty = BindableProperty.Create(nameof(RecordsEmpty), typeof(bool), typeof(DrivingRecordsPage));

        /// <summary>
        /// Gesamte Distanz aller Fahrten
        /// </summary>
        public static readonly BindableProperty TotalDistanceProperty = BindableProperty.Create(nameof(TotalDistance), typeof(int), typeof(DrivingRecordsPage), 0);

        /// <summary>
        /// Set in RefreshData to true only when every fetched group has an Id above zero. An empty
        /// group list also yields true.
        /// </summary>
        public static readonly BindableProperty ShowStatisticProperty = BindableProperty.Create(nameof(ShowStatistic), typeof(bool), typeof(DrivingRecordsPage), false);

        public bool ShowStatistic
        {
            get => (bool)GetValue(ShowStatisticProperty);
            set => SetValue(ShowStatisticProperty, value);
        }

        public int TotalDistance
        {
            get => (int)GetValue(TotalDistanceProperty);
            set => SetValue(TotalDistanceProperty, value);
        }

        public bool RecordsEmpty
        {
            get => (bool)GetValue(RecordsEmptyProperty);
            set => SetValue(RecordsEmptyProperty, value);
        }

        public ObservableCollection<SimpleDrivingRecord>? Records
        {
            get => (ObservableCollection<SimpleDrivingRecord>)GetValue(RecordsProperty);
            set => SetValue(RecordsProperty, value);
        }

        public List<ThousandGroup>? ThousandGroups
        {
            get => (List<ThousandGroup>)GetValue(ThousandGroupsProperty);
            set => SetValue(ThousandGroupsProperty, value);
        }

        /// <summary>
        /// Computed from ThousandGroups, so its change notice is raised by the propertyChanged
        /// callback of ThousandGroupsProperty. After RefreshData the last entry is always the third
        /// stage slot, because the total entry is placed first.
        /// </summary>
        public ThousandGroup? CurrentThousandGroup => ThousandGroups?.LastOrDefault();

        public SyncClass SyncClass => SyncClass.Inst;

        public TrackRecorder TrackRecorder => TrackRecorder.Inst;

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // When the flag is set, the alert is awaited before syncing, and accepting it opens
            // the phone dialer.
            if (AuthenticationManager.DatabaseMalformed)
            {
                var accept = await ShowAlert("Datenbank defekt",
                    "Ihre Daten konnten nicht mit dem Server synchronisiert werden. " + "\n" +
                    "Um Datenverlust zu verhindern, deinstallieren Sie die App NICHT und führen sie baldest möglich eine Syncronisation durch. " + "\n" +
                    "Kontaktieren Sie umgehend die Firma NORSAVAN unter 01234 567890",
                    "NORSAVAN Anrufen", "Abbrechen");

                if (accept)
                {
                    PhoneDialer.Open("01234567890");
                }
            }

            // Subscribed before Sync is started, so a sync that changes the last-sync state
            // refreshes the list. The handler is removed in OnDisappearing, so a page that appears
            // again does not end up with two handlers.
            SyncClass.Inst.OnLastSyncChanged += RefreshDataAsync;
            SyncClass.Inst.Sync(true);

            // Loads from the data service rather than the caches (useCache defaults to false) and
            // does not wait for the sync to finish.
            RefreshDataAsync();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            SyncClass.Inst.OnLastSyncChanged -= RefreshDataAsync;
        }

        private void HeaderLongPressing(object sender, LongPressEventArgs e)
        {
            // The handler returns at once, and the confirmation runs on the UI thread.
            Dispatcher.DispatchAsync(async () =>
            {
                var accept = await ShowAlert("Synchronisation", "Wollen Sie jetzt alle Fahrten mit dem Server synchronisieren?", "Ja", "Nein");
                if (accept) DrivingRecordsDataService.ReUploadAlleFahrten();
            });
        }

        protected override bool OnBackButtonPressed()
        {
            // PopAsync is not awaited. Returning true marks the back press as handled, so the
            // platform does not navigate a second time.
            PopAsync();
            return true;
        }

        private void HeaderTapped(object sender, EventArgs eventArgs)
        {
            OnBackButtonPressed();
        }

        private void Refresh(object sender, EventArgs e)
        {
            // Pull-to-refresh only starts a sync. The list updates later through
            // OnLastSyncChanged.
            SyncClass.Inst.Sync();
        }

        private void RefreshDataAsync()
        {
            // Queued on the UI thread: it sets bound properties, and refreshes run in the order asked.
            Dispatcher.Dispatch(() => RefreshData());
        }

        /// <summary>
        /// Daten für Statistik und Liste aufbereiten
        /// </summary>
        /// <param name="useCache">Gecachte Daten verwenden, falls vorhanden</param>
        private void RefreshData(bool useCache = false)
        {
            List<SimpleDrivingRecord>? drivingRecords = null;
            List<ThousandGroup>? thousandGroups = null;
            if (useCache)
            {
                drivingRecords = DrivingRecordsDataService.DrivingRecordsCache;
                thousandGroups = DrivingRecordsDataService.ThousandGroupsCache;
            }

            // Falls back to a fetch whenever drivingRecords is still null, either because the
            // cache was skipped or because it was empty.
            Records = new ObservableCollection<SimpleDrivingRecord>(drivingRecords ?? DrivingRecordsDataService.FetchRecords());

            thousandGroups ??= DrivingRecordsDataService.FetchThousandGroups();

            ShowStatistic = thousandGroups.All(group => group.Id > 0);

            // Three zeroed placeholders with Ids 1 to 3, so a stage missing from the data still
            // appears with distance 0 and 0 trips.
            ThousandGroup[] groups = new ThousandGroup[3];
            for (var i = 0; i < groups.Length; i++)
            {
                groups[i] = new ThousandGroup(i + 1, 0, 0);
            }

            // Only the three fixed stages are kept; groups with a higher Id, an Id below 1 or a
            // null Id are skipped, so the Id is 1 or more to index the array.
            foreach (var group in thousandGroups.Where(group => group.Id > 0 && group.Id <= groups.Length))
            {
                // If two groups share an Id, the later one replaces the earlier.
                groups[group.Id!.Value - 1] = group;
            }

            // Prepends a total entry with Id -1. For example, stage distances of 400, 1000 and 0
            // give a total distance of 1400, and the list holds four entries with the total first.
            ThousandGroups = groups.Prepend(new ThousandGroup(-1, groups.Sum(group => group.Distance), groups.Sum(group => group.Trips))).ToList();

            // Taken from a separate service call, so it is not the sum of the stages and can
            // differ from it.
            TotalDistance = DrivingRecordsDataService.GetTotalDistance();
            RecordsEmpty = !Records.Any();
        }

        private async void DeleteRecord(object? sender, EventArgs eventArgs)
        {
            // Does nothing if another handler already acted on this touch, or if the sender is not
            // an effects view.
            if (_touchHandled || sender is not SfEffectsView bindableObject) return;

            _touchHandled = true;
            var item = bindableObject.BindingContext;
            // The flag stays set even when the context is not a record, so the rest of this touch
            // is ignored.
            if (item is not SimpleDrivingRecord record) return;

            await Dispatcher.DispatchAsync(async () =>
            {
                var accept = await ShowAlert("Fahrt löschen?", $"{record.TrackName}\r\n{record.Date:ddd dd.MM.yyyy} - {record.Distance}", "Löschen", "Abbrechen");
                if (!accept)
                    return;

                // Deletes the record from the store first, then removes it from the bound list.
                // The stage groups, TotalDistance and RecordsEmpty are not recalculated here.
                DrivingRecordsDataService.DeleteRecord(record.Id);
                Records?.Remove(record);
            });
        }

        private void RecordClicked(object? sender, EventArgs eventArgs)
        {
            if (_touchHandled || (sender as BindableObject)?.BindingContext is not SimpleDrivingRecord simpleRecord) return;
            _touchHandled = true;

            try
            {
                // The finally block clears IsBusy again even when the method returns early because
                // no full record was found.
                IsBusy = true;
                var record = DrivingRecordsDataService.GetDrivingRecord(simpleRecord.Id);
                if (record == null)
                    return;
                // PushAsync is not awaited, so IsBusy is cleared before navigation completes.
                PushAsync(new TrackingPage(record));
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Swipe-Richtungen auswerten
        /// </summary>
        private void PageSwiped(object sender, SwipeEventArgs e)
        {
            // The direction is computed separately for each test. Any other direction does
            // nothing.
            if (Tools.NorsavanDirection(e) == Direction.Left)
            {
                NewRecord();
            }
            else if (Tools.NorsavanDirection(e) == Direction.Right)
            {
                OnBackButtonPressed();
            }
        }

        private void NewRecord(object? sender = null, EventArgs? e = null)
        {
            // Passes a factory, so the TrackingPage is built by PushAsync and receives
            // TrackRecorder.CurrentRecord as it is at that moment.
            PushAsync(() => new TrackingPage(TrackRecorder.CurrentRecord, true));
        }

        private void SfEffectsView_OnTouchDown(object? sender, EventArgs e)
        {
            // Every new touch on a record re-arms the delete and open handlers.
            _touchHandled = false;
        }
    }
}

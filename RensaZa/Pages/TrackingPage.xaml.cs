/*
 * Backs a driving-record page that switches between a map view for recording a GPS track and a
 * form for editing and saving the record. The constructor fixes whether the record is new, and a
 * background task fills in licence-plate defaults and takes the baseline copy that Exit compares
 * against to detect unsaved edits. The swipe, back and two action handlers all go through
 * IsMapPage, IsRecording and whether a track exists to decide whether to change view, start or end
 * recording, save, or leave. Recording state lives in the shared TrackRecorder, and the page only
 * reports it while it is on screen.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RensaZa.Database.DataService;
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Api;
using RensaZa.Utils.DependencyService;
using RensaZa.Utils.Service;
using RensaZa.Utils.Tracking;
using RensaZa.Views;
using GeolocatorPlugin;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using MR.Gestures;
using Plugin.Permissions;
using TrackingPermission = Plugin.Permissions.Abstractions.Permission;
using DeviceInfo = Microsoft.Maui.Devices.DeviceInfo;
using DevicePlatform = Microsoft.Maui.Devices.DevicePlatform;
using Size = Microsoft.Maui.Graphics.Size;

namespace RensaZa.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TrackingPage : PageBase {
	/// <summary>
	/// Starts true so a new record may open the map before any request; a denied request sets it
	/// false, after which IsMapPageAllowed blocks the map for new records.
	/// </summary>
	private bool _supposeHasLocationPermission = true;

	public bool IsNewRecord { get; } = true;

	public bool HasLocationPermission {
		get => (bool) GetValue(HasLocationPermissionProperty);
		set => SetValue(HasLocationPermissionProperty, value);
	}

	public ValidationHandle ValidationHandle { get; } = new();

	/// <summary>
	/// An existing record defaults to not new and gets an immediate baseline copy; without a
	/// record, isNewRecord defaults to true.
	/// </summary>
	public TrackingPage(DrivingRecord? record = null, bool? isNewRecord = null) {
		// Set up Distance Update
		SetBinding(DistanceValueProperty, new Binding("CurrentRecord.Distance.Value"));

		CurrentPlaceProvider = new CurrentPlaceProvider(Lifecycle);
		CurrentRecord        = record ?? new DrivingRecord();
		if (record != null) {
			OriginalRecord = record.Copy();
			IsNewRecord    = isNewRecord ?? false;
		}
		else if (isNewRecord.HasValue) {
			IsNewRecord = isNewRecord.Value;
		}
		InitializeComponent();
		CurrentRecord.PropertyChanged += CurrentRecordPropertyChanged;
		// The shared recorder holds the page only while it is on screen; on return the recording
		// state is read again.
		Appearing += (_, _) => {
			TrackRecorder.PropertyChanged += TrackRecorderOnPropertyChanged;
			TrackRecorderOnPropertyChanged(TrackRecorder, new PropertyChangedEventArgs(nameof(TrackRecorder.IsRecording)));
		};
		Disappearing += (_, _) => TrackRecorder.PropertyChanged -= TrackRecorderOnPropertyChanged;
		// Runs on a thread-pool thread, so it may finish after the page has appeared.
		Task.Run(ConcurrentInitialization);
	}

	public int? DistanceValue {
		get => (int?) GetValue(DistanceValueProperty);
		set => SetValue(DistanceValueProperty, value);
	}

	public bool IsMapOverview => !IsRecording && CurrentRecord.Track != null;

	/// <summary>
	/// A new record may show the map while permission is assumed; an existing record may show it
	/// only if it already has a track.
	/// </summary>
	private bool IsMapPageAllowed => IsNewRecord ? _supposeHasLocationPermission : CurrentRecord.Track != null;

	private DrivingRecord? OriginalRecord { get; set; }

	public bool IsMapPage {
		get => (bool) GetValue(IsMapPageProperty);
		set => SetValue(IsMapPageProperty, value);
	}
	
	/*
	This Record is the current user Input. It may not have been saved yet and may contain not permitted values
	*/
	public DrivingRecord CurrentRecord {
		get => (DrivingRecord) GetValue(CurrentRecordProperty);
		private init => SetValue(CurrentRecordProperty, value);
	}

	public string? [] RecentLicencePlates {
		get => (string? []) GetValue(RecentLicencePlatesProperty);
		set => SetValue(RecentLicencePlatesProperty, value);
	}

	/// <summary>
	/// True only while the shared recorder is recording this exact record instance, so another
	/// page's recording does not count.
	/// </summary>
	public bool IsRecording => ReferenceEquals(TrackRecorder.CurrentRecord, CurrentRecord) && TrackRecorder.IsRecording;

	public CurrentPlaceProvider CurrentPlaceProvider { get; }

	public TrackRecorder TrackRecorder => TrackRecorder.Inst;

	public LocationService LocationService => LocationService.Inst;

	private async void OnIsMapPageChanged(bool newValue) {
		if (!newValue) {
			CurrentPlaceProvider.Stop();
			return;
		}

		// The assignment inside the condition stores the request result in both permission fields.
		// Short-circuiting means existing records never trigger a permission request.
		if (IsMapPageAllowed && (!IsNewRecord || (HasLocationPermission = _supposeHasLocationPermission = await RequireLocationPermissions()))) {
			if (IsNewRecord) {
				CurrentPlaceProvider.Start();
			}

			Map?.LocationPermissionChanged();
			MapViewBehaviour?.UpdateViewPort();
			LocationService.LocationPermissionChanged();
		}
		else {
			// Setting this re-enters the handler with false, which stops the place provider.
			IsMapPage = false;
		}
	}

	/// <summary>
	/// Prefilling the plate for a new record happens before the baseline copy is taken, so the
	/// prefilled value alone does not count as an unsaved change in Exit.
	/// </summary>
	private void ConcurrentInitialization() {
		if (IsNewRecord) {
			var lastLicencePlate = DrivingRecordsDataService.GetLastKennzeichen();
			if (lastLicencePlate != null) {
				CurrentRecord.LicencePlate = lastLicencePlate;
			}
		}

		var value
			= DrivingRecordsDataService.GetAlleKennzeichen();
		// An empty result leaves RecentLicencePlates unchanged.
		if (value.Length > 0) {
			RecentLicencePlates = value;
		}

		// Save an copy to compare with the current record
		OriginalRecord ??= CurrentRecord.Copy();
	}

	/// <summary>
	/// Resolves to true once the always-on location permission is granted and, except on iOS, GPS
	/// is switched on. Dialogs run on the main thread; choosing the opt-out button at any step
	/// resolves to false.
	/// </summary>
	private async Task<bool> RequireLocationPermissions() {
		if (!CrossGeolocator.IsSupported) {
			return false;
		}
		DependencyService.Get<ICrossPlatform>().RequestLocationPermissions();
		var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
		if (status == PermissionStatus.Granted && DependencyService.Get<IGpsDependencyService>().IsGpsTurnedOn()) {
			return true;
		}

		if (status != PermissionStatus.Granted &&
		    !await Application.Current!.Dispatcher.DispatchAsync(async () => {
			    if (!await ShowAlert("Standort Zugriff empfohlen",
				        "Um Ihre Fahrten aufzuzeichnen, benötigt RensaZa Zugriff auf Ihren Standort. Wenn Sie ihren Standort nicht freigeben möchten, ist nur eine manuelle Eingabe der Fahrt möglich. Die Berechtigung kann jederzeit in den Geräteeinstellungen erteilt oder widerrufen werden.",
				        "Erteilen", "Ohne Tracking")) {
				    return false;
			    }

			    await ShowAlert("Standort Zugriff IMMER erforderlich",
				    "Diese App sammelt Standortdaten, um Ihre Fahrten aufzuzeichnen, auch wenn die App im Hintergrund läuft. Die Daten werden nicht an dritte weitergegeben und nicht für werbezwecke verwendet Wählen Sie im Anschluss 'Immer erlauben' und bei Verfügbarkeit 'Genauer Standort'",
				    "Weiter", "");
			    // Repeats until the permission reads as granted. On Android the app settings are
			    // opened between the prompts.
			    while (await Permissions.CheckStatusAsync<Permissions.LocationAlways>() != PermissionStatus.Granted) {
				    if (!await ShowAlert("Standort in den Einstellungen erteilen",
					        DeviceInfo.Platform == DevicePlatform.Android
						        ? "Es ist notwendig, die Berechtigung in den Geräteeinstellungen zu erteilen."
						        : "Es ist notwendig, die Berechtigung für diese App und Ortungsdienste unter Datenschutz & Sicherheit in den Geräteeinstellungen zu erteilen.",
					        "Weiter", "Ohne Tracking")) {
					    return false;
				    }

				    if (DeviceInfo.Platform == DevicePlatform.Android) {
					    CrossPermissions.Current.OpenAppSettings();
				    }
				    if (!await ShowAlert("Berechtigung erteilt?",
					        "Wenn sie die Berechtigung erteilt haben, dann klicken Sie auf fertig",
					        "Fertig", "Ohne Tracking")) {
					    return false;
				    }
			    }

			    // Re-checks from the start after the permission is granted, so the GPS state is
			    // tested as well.
			    return await RequireLocationPermissions();
		    })) {
			return false;
		}

		// iOS returns true here without checking whether GPS is on.
		if (DeviceInfo.Platform == DevicePlatform.iOS) {
			return true;
		}
		
		return await Application.Current!.Dispatcher.DispatchAsync(async () => {
			// Repeats until GPS reports on, then re-runs the whole check.
			while (!DependencyService.Get<IGpsDependencyService>().IsGpsTurnedOn()) {
				if (!await ShowAlert("Standort ausgeschaltet",
					    "Es ist notwendig, den Standort in den Einstellungen zu aktivieren.",
					    "Weiter", "Ohne Tracking")) {
					return false;
				}

				DependencyService.Get<IGpsDependencyService>().OpenSettings();
				if (!await ShowAlert("Standort aktviert?",
					    "Wenn sie die Berechtigung erteilt haben, dann klicken Sie auf fertig",
					    "Fertig", "Ohne Tracking")) {
					return false;
				}
			}

			return await RequireLocationPermissions();
		});
	}

	private void CurrentRecordPropertyChanged(object? sender, PropertyChangedEventArgs propertyChangedEventArgs) {
		if (propertyChangedEventArgs.PropertyName == "LicencePlate") {
			var licencePlate = CurrentRecord.LicencePlate;
			if (string.IsNullOrWhiteSpace(licencePlate)) {
				return;
			}
			// Fills the starting odometer only when it is still empty. Marking the field as
			// changed first keeps the distance strategy as if the user had typed the value.
			if (CurrentRecord.Distance.AlreadyDriven == null) {
				var lastKmBis = DrivingRecordsDataService.GetLastKmBis(licencePlate);
				if (lastKmBis > 0) {
					AlreadyDrivenFocused();
					CurrentRecord.Distance.AlreadyDriven = lastKmBis;
				}
			}
		}
	}

	/// <summary>
	/// IsRecording and IsMapOverview are computed from the recorder, so a recorder change is
	/// relayed as change notifications for both.
	/// </summary>
	private void TrackRecorderOnPropertyChanged(object? sender, PropertyChangedEventArgs e) {
		if (e.PropertyName != nameof(TrackRecorder.IsRecording)) {
			return;
		}
		OnPropertyChanged(nameof(IsRecording));
		OnPropertyChanged(nameof(IsMapOverview));
	}

	private void HeadlineClicked(object? sender, EventArgs eventArgs) {
		GoBackAction();
	}

	protected override bool OnBackButtonPressed() {
		GoBackAction();
		// Returning true suppresses the default back navigation; GoBackAction decides instead.
		return true;
	}

	private async void Exit(bool force = false) {
		// Leaves without asking when forced, while recording, or when the record equals its
		// baseline copy.
		if (force || IsRecording || Equals(OriginalRecord, CurrentRecord) ||
		    await ShowAlert("Änderungen verwerfen?", "Möchten Sie die Änderungen verwerfen?", "Verwerfen", "Abbrechen")) {
			await PopAsync();
		}
	}

	private async void RecentLicencePlatesClicked(object? sender, EventArgs e) {
		var result = await DisplayActionSheet("Bisherige Kennzeichen", "Abbrechen", null, RecentLicencePlates);
		if (result != null && result != "Abbrechen") {
			CurrentRecord.LicencePlate = result;
		}
	}

	private void SignatureCompanionInteract(object? sender = null, EventArgs? eventArgs = null) {
		// Because ^ binds tighter than &&, a DownUpEventArgs gesture opens the pad only when there
		// is no signature yet, and any other event opens it only when one exists. A call without
		// arguments always opens it.
		if (sender != null && eventArgs != null && eventArgs is DownUpEventArgs ^
		    CurrentRecord.SignatureCompanion == null) {
			return;
		}

		var page = new SignaturePage("Unterschrift des Begleiters");
		PushAsync(page);
		page.OnResult +=
			(_, result) => { CurrentRecord.SignatureCompanion = result; };
	}

	private void SignatureCandidateInteract(object? sender = null, EventArgs? eventArgs = null) {
		if (sender != null && eventArgs != null && eventArgs is DownUpEventArgs ^
		    CurrentRecord.SignatureCandidate == null) {
			return;
		}

		var page = new SignaturePage("Unterschrift des Bewerbers");
		PushAsync(page);
		page.OnResult +=
			(_, result) => { CurrentRecord.SignatureCandidate = result; };
	}

	/// <summary>
	/// Only one recording can run at a time because the recorder is shared. The record gets a fresh
	/// Track before it is handed to the recorder.
	/// </summary>
	private async Task BeginRecordingAction() {
		if (TrackRecorder.IsRecording)
		{
			await ShowAlert("Aufzeichnung läuft","Bitte beenden Sie die aktuelle Aufzeichnung, bevor Sie eine neue Aufzeichnung starten", "Ok", "");
			return;
		}
			
		if (!await RequireLocationPermissions()) {
			return;
		}
        
		CurrentRecord.Track = new Track();
		
		TrackRecorder.CurrentRecord = CurrentRecord;
		await NotificationManager.ShowToast("Aufzeichnung gestartet");
	}

	private void PageSwiped(object? sender, SwipeEventArgs e) {
		switch (Tools.NorsavanDirection(e)) {
			case Direction.Left:
				SecondActionClicked();
				break;
			case Direction.Right:
				FirstActionClicked();
				break;
			case Direction.NotClear:
			case Direction.Up:
			case Direction.Down:
				// ignored
				break;
			default:
				// Reached only for a value outside the handled directions.
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Applies only to a new record on the map that is not recording; every other case falls back
	/// to GoBackAction. A finished track is discarded after confirmation and the page is left with
	/// force, skipping the unsaved-changes prompt.
	/// </summary>
	private async void FirstActionClicked(object? sender = null, EventArgs? e = null) {
		if (!IsMapPage || !IsNewRecord || IsRecording) {
			GoBackAction();
			return;	
		}
		if (CurrentRecord.Track != null) {
			if (!await ShowAlert("Fahrt Verwerfen?", null, "Verwerfen", "Abbrechen")) {
				return;
			}
			TrackRecorder.CurrentRecord = null;
			CurrentRecord.Track = null;
			Exit(true);
		} else {
			IsMapPage = false;
		}
	}

	/// <summary>
	/// From the form this moves to the map when allowed; otherwise it exits.
	/// </summary>
	private void GoBackAction() {
		if (!IsMapPage && IsMapPageAllowed) {
			IsMapPage = true;
			return;
		}
		Exit();
	}

	/// <summary>
	/// Form: save. Map while recording: end the recording. Map without a track: start recording.
	/// Map with a finished track: switch to the form.
	/// </summary>
	private async void SecondActionClicked(object? sender = null, EventArgs? e = null) {
		if (!IsMapPage) {
			await SaveAction();
		}
		else if (IsRecording) {
			await EndRecordingAction();
		}
		else if (CurrentRecord.Track == null) {
			await BeginRecordingAction();
		}
		else {
			IsMapPage = false;
		}
	}

	private async Task EndRecordingAction() {
		var track = CurrentRecord.Track;
		if (track == null) {
			return;
		}
		// A track with fewer than 4 points can be discarded; the "Fortsetzen" button returns and
		// keeps recording.
		if (track.Path.Count < 4) {
			if (!await ShowAlert("Der Track ist zu kurz", "Möchten Sie die Aufzeichnung verwerfen?", "Verwerfen", "Fortsetzen")) {
				return;
			}
			CurrentRecord.Track = null;
			TrackRecorder.CurrentRecord = null;
			return;
		}
		if (!await ShowAlert("Aufzeichnung beenden", "Beenden Sie die Aufzeichnung erst, wenn sie die Fahrt beendet haben.", "Ja", "Nein")) {
			return;
		}
		TrackRecorder.CurrentRecord = null;

		// Looks up places for the first, middle and last points, for example indices 0, 5 and 9 of
		// a 10-point path. The joined names become the track name only if it is still empty when
		// the result arrives on the dispatcher.
		Task.Run(() =>
			RensaZaApi.FetchNearestPlaces(
					new [] {
						track.Path.First(),
						track.Path[track.Path.Count / 2],
						track.Path.Last()
					}).ContinueWith(task => {
						Dispatcher.Dispatch(() => {
							if(string.IsNullOrWhiteSpace(CurrentRecord.TrackName)){
								CurrentRecord.TrackName = string.Join(" - ", task.Result);
							}
						});
			}));
		if (CurrentRecord.Distance.Value == null) {
			DistanceValueFocused();
			// The cast truncates, so a track distance of 12.7 becomes 12.
			CurrentRecord.Distance.Value = (int) track.Distance;
		}
	}

	private async Task SaveAction() {
		if (!ValidationHandle.Validate()) {
			return;
		}
		// The total is read before and after saving so the notification fires only on crossing
		// 1000; for example, 950 to 1020 notifies, but 1020 to 1100 does not.
		await Task.Run(async () => {
				var actual = DrivingRecordsDataService.GetTotalDistance();
				DrivingRecordsDataService.SaveFahrt(CurrentRecord);
				var newTotal = DrivingRecordsDataService.GetTotalDistance();
				if (actual < 1000 && newTotal >= 1000) {
					NotificationManager.CreateNotification("Gratulation Sie haben 1.000 km erreicht", "Kontaktieren Sie Ihre Fahrschule um weitere Schritte zu vereinbaren", TimeSpan.FromDays(1));
				}
				await PopAsync();
		});

	}

	private void AlreadyDrivenFocused(object? sender = null, FocusEventArgs? e = null) {
		UpdateDistanceStrategy(Distance.Kind.AlreadyDriven);
	}

	private void DistanceValueFocused(object? sender = null, FocusEventArgs? e = null) {
		UpdateDistanceStrategy(Distance.Kind.Value);
	}

	private void TotalDistanceFocused(object? sender = null, FocusEventArgs? e = null) {
		UpdateDistanceStrategy(Distance.Kind.Total);
	}
	
	/// <summary>
	/// Without history, the other kind defaults to Value, or to AlreadyDriven when AlreadyDriven
	/// itself changed. XOR with the combined mask toggles off both kinds; when the kinds are
	/// separate bits, this leaves the third kind. For example, a first focus on AlreadyDriven
	/// yields Total.
	/// </summary>
	private void UpdateDistanceStrategy(Distance.Kind changed) {
		var distance = CurrentRecord.Distance;
		var lastChangedKind = distance.LastChangedKind ?? (changed == Distance.Kind.AlreadyDriven
			? Distance.Kind.Value
			: Distance.Kind.AlreadyDriven);
		if (changed == lastChangedKind) {
			return;
		}
		distance.ChangeStrategy = lastChangedKind ^ changed ^ (Distance.Kind.AlreadyDriven | Distance.Kind.Total | Distance.Kind.Value);	
	}

	private void SpaceLongPressing(object? sender, LongPressEventArgs e) {
		LocationService.IsAudioInfoEnabled = !LocationService.IsAudioInfoEnabled;
		// Hiding the element is dispatched so the view change is posted to the page's dispatcher.
		Dispatcher.Dispatch(() => {
			Space.IsVisible = false;
		});	
	}
}

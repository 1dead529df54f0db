/*
 * Keeps the signed-in account and its per-ticket SQLite database as bindable state for the app.
 * Signing in stores the ticket, password, stage flag and login token in preferences, then reads
 * them back into CurrentCredential. Changing CurrentCredential drops the open connection when the
 * ticket differs and refreshes the licence in the background. That refresh ends in a forced sync,
 * and each sync completion either rebuilds the customisation from the licence file and database
 * or, if the database failed its test, backs it up and syncs again. LogOff clears preferences and
 * subscriptions, then sets the credential to null.
 */
using RensaZa.Database;
using RensaZa.Database.DataService;
using RensaZa.Model;
using RensaZa.websocket_sharp.Net;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls;
using Plugin.Firebase.CloudMessaging;
using Plugin.Settings.Abstractions;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace RensaZa.Utils.Api
{
public class AuthenticationManager : BindableObject
{
	private AuthenticationManager()
	{
		// Set first so that Inst returns this object instead of building a second one.
		_innerInstance = this;

		SyncClass.Inst.OnLastSyncChanged += () =>
		{
			// Runs off the thread that raised the sync event. A malformed database is moved aside
			// and refilled by a forced sync; otherwise only the customisation is read again.
			Task.Run(() =>
			{
				if(DatabaseMalformed)
				{
					ResetDb(true);
					SyncClass.Inst.Sync(true);
				}
				else
				{
					CurrentCustomisation = ReadCustomisation() ?? RensaZa.Model.Customisation.Default;
				}
			});
		};

		CurrentCredential = CtPreferences.ReadCredential();
		CurrentCustomisation = ReadCustomisation() ?? RensaZa.Model.Customisation.Default;
		if (CredentialAvailable)
		{
			// Runs in the background so construction does not wait on the network.
			Task.Run(RefreshTanDetails);
		}
	}

	public Credential CurrentCredential
	{
		get => GetValue(CurrentCredentialProperty) as Credential;
		set => SetValue(CurrentCredentialProperty, value);
	}

	public Customisation CurrentCustomisation
	{
		get => (Customisation)GetValue(CurrentCustomisationProperty);
		set => SetValue(CurrentCustomisationProperty, value);
	}

	public bool IsBusy
	{
		get => (bool)GetValue(IsBusyProperty);
		set => SetValue(IsBusyProperty, value);
	}

	private static CtPreferences CtPreferences
	{
		get => CtPreferences.Instance;
	}

	readonly object _connectionLock = new object();

	private static readonly string[] StageHosts = {"app2.portal.example", "stage.portal.example"};
	private static readonly string[] StableHosts = {"app.portal.example", "www.portal.example", "portal.example"};
	private static readonly string[] SupportedHosts = StageHosts.Concat(StableHosts).ToArray();

	static AuthenticationManager _innerInstance;
	static readonly object InstanceLock = new object();
	// The sync worker, the UI thread and the first-start sign-in may ask at once; only one instance may exist.
	public static AuthenticationManager Inst { get { lock (InstanceLock) return _innerInstance ?? new AuthenticationManager(); } }

	public bool CredentialAvailable => CurrentCredential != null;
	public Credential RequireCurrent => CurrentCredential ?? throw new ArgumentException("Current Credential isn't available");

	private SqliteConnection _connection;
	private string _licenceRequestedFor;

	public static readonly BindableProperty CurrentCredentialProperty = BindableProperty.Create(nameof(CurrentCredential), typeof(Credential), typeof(AuthenticationManager), null, BindingMode.OneWay, propertyChanged: (bindable, value, newValue) =>
	{
		var self = (AuthenticationManager)bindable;
		// Only a different ticket drops the connection, so the next Db call opens that ticket's
		// own file; a refreshed credential with the same ticket keeps it.
		if ((newValue as Credential)?.Ticket != (value as Credential)?.Ticket)
		{
			self.ResetDb();
		}

		// Also runs when the credential becomes null, which lets RefreshLicence clear the stored
		// licence.
		_ = Task.Run(self.RefreshLicence);
		self.OnPropertyChanged(nameof(CredentialAvailable));
	});

	public static readonly BindableProperty CurrentCustomisationProperty = BindableProperty.Create(nameof(CurrentCustomisation), typeof(Customisation), typeof(AuthenticationManager), Customisation.Default);

	public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(AuthenticationManager), false, BindingMode.OneWay);
	public static readonly BindableProperty DatabaseMalformedProperty = BindableProperty.Create(nameof(DatabaseMalformed), typeof(bool), typeof(bool), false, BindingMode.OneWay);

	public bool DatabaseMalformed
	{
		get => (bool)GetValue(DatabaseMalformedProperty);
		set => SetValue(DatabaseMalformedProperty, value);
	}

	public IDbCommand Db
	{
		get
		{
			if (!CredentialAvailable)
			{
				throw new ArgumentException("Current Credential isn't available");
			}

			// Fast path without the lock once a connection is open.
			if (_connection != null && _connection.State == ConnectionState.Open)
			{
				return _connection.CreateCommand();
			}

			lock (_connectionLock)
			{
				// Another thread may have opened the connection while this one waited for the
				// lock.
				if (_connection != null && _connection.State == ConnectionState.Open)
				{
					return Db;
				}

				SqliteConnection connection = null;
				try
				{
					var dbFile = DbTools.DbFile(RequireCurrent.Ticket);
					connection = new SqliteConnection(new SqliteConnectionStringBuilder() { DataSource = dbFile, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
					connection.Open();

					using (var command = connection.CreateCommand())
					{
						// Runs the schema scripts and date conversion before the malformed check,
						// and publishes the connection only after these steps succeed.
						DbTools.UpdateDb(command, TicketDbScripts.ResourceManager);
						DbTools.ConvertToNewDateFormat(command);
						DatabaseMalformed = !DbTools.TestDatabase(command);
						_connection = connection;
					}
				}
				catch (Exception ex)
				{
					connection?.Dispose();
					LogUtils.Log("Error while establishing database connection: " + ex?.ToString());
					throw new Exception("Error while establishing database connection", ex);
				}
			}

			// _connection is now open, so this call takes the fast path and returns a command.
			return Db;
		}
	}

	public async Task<bool> TryLogInByUri(Uri uri)
	{
		if (!SupportedHosts.Contains(uri.Host))
			return false;

		var queryParameters = HttpUtility.ParseQueryString(uri.Query);
		// Query parameters win; otherwise path segments are used. For "/a/b/c/USER/d/PASS",
		// segment 4 is "USER/" and segment 6 is "PASS", and TrimEnd leaves "USER" and "PASS".
		// Missing parts become "", which TryLogIn rejects.
		var username = queryParameters["username"] ?? (uri.Segments.Length > 4 ? uri.Segments[4].TrimEnd('/') : "");
		var password = queryParameters["password"] ?? (uri.Segments.Length > 6 ? uri.Segments[6].TrimEnd('/') : "");

		return await TryLogIn(username, password, StageHosts.Contains(uri.Host));
	}

	public async Task<bool> TryLogIn(string username, string password, bool stage)
	{
		if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
			return false;

		username = username.ToUpper();
		// Fetched before anything is stored, so a null result throws and leaves the existing
		// preferences untouched.
		var tanDetails = await RensaZaApi.GetTanDetails(username, stage);

		if (tanDetails == null)
			throw new WebException("Bitte überprüfen Sie Ihre Internetverbindung und versuchen Sie es erneut");

		try
		{
			IsBusy = true;

			// Cleared first so that no value from an earlier account stays next to the new ticket.
			CtPreferences.Reset();

			CtPreferences.Ticket = username;
			CtPreferences.Password = password;
			CtPreferences.Stage = stage;
			CtPreferences.LoginToken = tanDetails.LoginToken;

			CtPreferences.UpdateTanDetails(tanDetails);
			// Reading the credential back from preferences triggers the CurrentCredential change
			// handler.
			CurrentCredential = CtPreferences.ReadCredential();

			await SubscribeFirebase();
			await RefreshLicence();
		}
		catch (Exception ex)
		{
			LogUtils.Log(ex.ToString());

			// Any failure after preferences were written is undone by a full log-off, and false is
			// returned.
			await LogOff();
			return false;
		}
		finally
		{
			IsBusy = false;
		}

		return true;
	}

	public async Task SubscribeFirebase()
	{
		await SubscribeFirebase(CurrentCredential);
	}

	public static async Task SubscribeFirebase(Credential credential)
	{
		if (credential == null)
			return;

		LogUtils.Log("Subscribing for " + credential.Ticket);

		try
		{
			await CrossFirebaseCloudMessaging.Current.SubscribeToTopicAsync(credential.Ticket);

			// After the ticket's topic is subscribed, every other recorded topic is removed, so
			// that only one ticket's notifications arrive.
			foreach (var topic in CtPreferences.SubscribedTopics.Where(t => t != credential.Ticket).Distinct())
			{
				await CrossFirebaseCloudMessaging.Current.UnsubscribeFromTopicAsync(topic);
			}
			// Not reached if a call above throws, so the recorded topics stay unchanged.
			CtPreferences.SubscribedTopics = new[] { credential.Ticket };
		}
		catch (Exception)
		{
			// ignored
		}
	}

	public async Task RefreshTanDetails()
	{
		var credential = CurrentCredential;
		if (credential == null)
			return;

		var tanDetails = await RensaZaApi.GetTanDetails(credential.Ticket, credential.Stage);

		// The credential is reread only when UpdateTanDetails returns true.
		if (tanDetails != null && CtPreferences.UpdateTanDetails(tanDetails))
			CurrentCredential = CtPreferences.ReadCredential();
	}

	public async Task RefreshLicence()
	{
		var credential = CurrentCredential;

		if (credential == null)
		{
			// Without a credential, the licence is cleared, and the customisation goes back to the
			// default only when that update returns true.
			if (CtPreferences.UpdateLicenceFile(null))
				CurrentCustomisation = Customisation.Default;
			return;
		}


		// The stored licence file is passed along with the padded licence id.
		var licenceFile = await RensaZaApi.RefreshLicence(credential.LicenceIdPadded, CtPreferences.LicenceFile);

		if (licenceFile != null && CtPreferences.UpdateLicenceFile(licenceFile))
		{
			var licenceDetails = CtPreferences.LicenceFile;
			if (licenceDetails != null)
			{
				CurrentCustomisation = new Customisation(licenceDetails);
			}
		}

		// The sync is forced even when the licence is unchanged. Its completion makes the sync
		// handler read the customisation again.
		SyncClass.Inst.Sync(true);
	}

	private Customisation ReadCustomisation()
	{
		if (!CredentialAvailable)
			return null;

		var licenceFile = CtPreferences.LicenceFile;
		if (licenceFile == null)
		{
			// Once per ticket: RefreshLicence ends in a sync, whose end reads the customisation again.
			if (Interlocked.Exchange(ref _licenceRequestedFor, RequireCurrent.Ticket) != RequireCurrent.Ticket)
				Task.Run(RefreshLicence);
			return null;
		}

		var customisationDataRow = CustomisationDataService.GetCustomisationDataRow();
		// Without a customisation row, the customisation is built from the licence alone.
		if (customisationDataRow == null)
		{
			return new Customisation(licenceFile);
		}

		var trainingGroundsDataRows = CustomisationDataService.GetTrainingGroundsDataRows();

		return new Customisation(licenceFile, customisationDataRow, trainingGroundsDataRows);
	}

	public async Task LogOff()
	{
		Android.Webkit.CookieManager.Instance?.RemoveAllCookies(null);

		try
		{
			// The current ticket is added in case it was never recorded, and Distinct avoids
			// unsubscribing the same topic twice.
			foreach (var topic in CtPreferences.SubscribedTopics.Append(CtPreferences.Ticket).Distinct())
			{
				await CrossFirebaseCloudMessaging.Current.UnsubscribeFromTopicAsync(topic);
			}
			CtPreferences.SubscribedTopics = Array.Empty<string>();
		}
		catch (Exception)
		{
			// ignored
		}

		CtPreferences.Reset();
		// This is set after Reset, so the change handler's RefreshLicence sees no credential and
		// clears the licence file.
		CurrentCredential = null;
		CurrentCustomisation = Customisation.Default;
	}

	public void ResetDb(bool force = false)
	{
		lock (_connectionLock)
		{
			var connection = _connection;
			if (connection != null)
			{
				connection.Close();
				// Clearing the pool is needed to release the file handle before the file is moved.
				SqliteConnection.ClearPool(connection);
			}
			_connection = null;

			if (force)
			{
				// RequireCurrent throws when no one is signed in. The backup name is the ticket,
				// then the local time in year-month-day hour-minute-second form, then "(Backup)".
				File.Move(DbTools.DbFile(RequireCurrent.Ticket), DbTools.DbFile($"{RequireCurrent.Ticket} - {DateTime.Now:yyyy-MM-dd HH-mm-ss} (Backup)"));
			}
		}
	}
}
}

/*
 * Keeps the signed-in user's login data, profile, licence and app flags in the platform key-value
 * settings store, through one shared instance. Each property reads and writes its own string key.
 * Most setters then raise OnPropertyChanged, so bound views refresh. The licence file is the
 * exception: it is stored as raw JSON and parsed once into a cache. UpdateLicenceFile and Reset
 * are its only writers, and both clear that cache. Server data comes in through UpdateTanDetails.
 * ReadCredential turns the stored values back into a Credential. Reset returns every value to its
 * empty state, and Dump reads the marked properties by reflection and serializes them.
 */
using RensaZa.Database;
using RensaZa.Model;
using Newtonsoft.Json;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace RensaZa.Utils;

/// <summary>
/// The app's central place for preferences values like the user's ticket number.
/// To reset all values back to the default state, use Reset()
/// </summary>
public class CtPreferences : BindableObject
{
	/// <summary>
	/// This attribute marks app preferences that are stored on the user's phone.
	/// These values can be reset using Reset() and serialized to JSON using Dump().
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	class NorsavanPreference : Attribute
	{
	}

	/// <summary>
	/// Created on first access and shared from then on. Every reader and writer goes through this
	/// one object, so PropertyChanged always fires on the same instance.
	/// </summary>
	public static CtPreferences Instance => _instance ??= new CtPreferences();

	/// <summary>
	/// Captured once at construction. Every property below reads and writes through this store.
	/// </summary>
	private readonly ISettings _appSettings = CrossSettings.Current;
	private static CtPreferences _instance;
	/// <summary>
	/// Holds the parsed licence. Null means it is not loaded yet, or that the stored JSON parsed to
	/// null. In that case the getter parses it again on each access.
	/// </summary>
	private LicenceDetails _licenceDetailsCache = null;

	[NorsavanPreference]
	public string LoginToken
	{
		get => _appSettings.GetValueOrDefault(nameof(LoginToken), null as string);
		set
		{
			_appSettings.AddOrUpdateValue(nameof(LoginToken), value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string LicenceIdPadded
	{
		// The storage key "LN3" differs from the property name. Renaming the key would lose values
		// that are already stored.
		get => _appSettings.GetValueOrDefault("LN3", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("LN3", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string Lastname
	{
		get => _appSettings.GetValueOrDefault("lastname", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("lastname", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string Firstname
	{
		get => _appSettings.GetValueOrDefault("firstname", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("firstname", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public DateTime BirthDate
	{
		get
		{
			try
			{
				// The date is stored as ticks, with 0 as the default. If the read fails, the
				// getter falls back to default(DateTime).
				return new DateTime(_appSettings.GetValueOrDefault("birthDate", default(DateTime).Ticks));
			}
			catch (Exception)
			{
				return default(DateTime);
			}
		}
		// Only UpdateTanDetails and Reset write this value.
		private set
		{
			_appSettings.AddOrUpdateValue("birthDate", value.Ticks);
			OnPropertyChanged();
		}

	}

	[NorsavanPreference]
	public DateTime LastSync
	{
		get
		{
			try
			{
				var ticks = _appSettings.GetValueOrDefault("lastSync", 0L);
				// 0 ticks and DateTime.MinValue are the same instant. An unset value and one
				// cleared by Reset therefore read the same.
				return ticks == 0L ? DateTime.MinValue : new DateTime(ticks);
			}
			catch (Exception)
			{
				return DateTime.MinValue;
			}
		}
		set
		{
			_appSettings.AddOrUpdateValue("lastSync", value.Ticks);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string Address
	{
		get => _appSettings.GetValueOrDefault("address", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("address", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string Zip
	{
		get => _appSettings.GetValueOrDefault("zip", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("zip", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string City
	{
		get => _appSettings.GetValueOrDefault("city", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("city", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string Email
	{
		get => _appSettings.GetValueOrDefault("email", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("email", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string Rfid
	{
		get => _appSettings.GetValueOrDefault("rfid", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("rfid", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string Titles
	{
		get => _appSettings.GetValueOrDefault("title", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("title", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public long LicenceDateTicks
	{
		get => _appSettings.GetValueOrDefault(nameof(LicenceDateTicks), 0L);
		set
		{
			_appSettings.AddOrUpdateValue(nameof(LicenceDateTicks), value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public LicenceDetails LicenceFile
	{
		get
		{
			// Parses under the key "LicenceFile", the same key that UpdateLicenceFile and Reset
			// write through nameof(LicenceFile).
			return _licenceDetailsCache
			       ?? (_licenceDetailsCache = LicenceDetails.FromJson(_appSettings.GetValueOrDefault("LicenceFile", null as string)));
		}
	}

	[NorsavanPreference]
	public string Ticket
	{
		// The value is uppercased both when stored and when read, so "ab12" comes back as "AB12".
		get => _appSettings.GetValueOrDefault("TAN", null as string)?.ToUpper();
		set
		{
			_appSettings.AddOrUpdateValue("TAN", value?.ToUpper());
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public string Password
	{
		get => _appSettings.GetValueOrDefault("Pass", null as string);
		set
		{
			_appSettings.AddOrUpdateValue("Pass", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public bool Stage
	{
		get => _appSettings.GetValueOrDefault(nameof(Stage), false);
		set
		{
			_appSettings.AddOrUpdateValue(nameof(Stage), value);
			OnPropertyChanged();
		}

	}

	[NorsavanPreference]
	public string DeviceId
	{
		// If no id is stored, the default is not saved. Each read then returns a fresh "rensaza"
		// followed by a lowercase GUID until a value is assigned.
		get => _appSettings.GetValueOrDefault("DeviceID", nameof(RensaZa).ToLower() + Guid.NewGuid().ToString().ToLower());
		set
		{
			_appSettings.AddOrUpdateValue("DeviceID", value);
			OnPropertyChanged();
		}
	}

	[NorsavanPreference]
	public bool UseAlternativeEndpoint
	{
		get => _appSettings.GetValueOrDefault("useAlternativeEndpoint", false);
		set
		{
			_appSettings.AddOrUpdateValue("useAlternativeEndpoint", value);
			OnPropertyChanged();

			// Runs after the new flag is stored, so any connection opened later can read the
			// updated value.
			RemoteDbConn.Disconnect();
		}
	}

	[NorsavanPreference]
	public IReadOnlyList<string> SubscribedTopics
	{
		get
		{
			// Topics are stored as one string joined by ';', so ["a","b"] becomes "a;b". Empty and
			// blank parts are dropped when read, and an unset value yields an empty list.
			return _appSettings.GetValueOrDefault("subscribedTopics", string.Empty)
				.Split(";")
				.Where(v => !string.IsNullOrWhiteSpace(v))
				.ToList();
		}
		set
		{
			_appSettings.AddOrUpdateValue("subscribedTopics", string.Join(";", value));
			OnPropertyChanged();
		}
	}


	/// <summary>
	/// Stores the raw JSON and reports whether the licence differs. A null parse counts as a change
	/// only if a licence was stored before. Otherwise the new licence is compared with the cache
	/// alone, so an empty cache makes it count as changed. The cache is cleared so the next read
	/// parses the new JSON. No PropertyChanged is raised.
	/// </summary>
	public bool UpdateLicenceFile(string licenceFile)
	{
		LicenceDetails neu = LicenceDetails.FromJson(licenceFile);
		bool hasChanges = false;
		if (neu == null)
		{
			hasChanges = LicenceFile != null;
		}
		else
		{
			hasChanges = !neu.Equals(_licenceDetailsCache);
		}

		_licenceDetailsCache = null;
		_appSettings.AddOrUpdateValue(nameof(LicenceFile), licenceFile);
		return hasChanges;
	}

	/// <summary>
	/// Returns null unless password, ticket and padded licence are all non-blank. The padded
	/// licence is parsed as an int, so "000123" becomes 123, and a non-numeric value throws
	/// FormatException.
	/// </summary>
	public Credential? ReadCredential()
	{
		var password = Password;
		var ticket = Ticket;
		var licence = LicenceIdPadded;
		if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(ticket) || string.IsNullOrWhiteSpace(licence))
		{
			return null;
		}
		else
		{
			return new Model.Credential(
				ticket,
				password,
				Stage,
				LoginToken,
				int.Parse(licence), Titles,
				Firstname,
				Lastname,
				BirthDate);
		}

	}
	/// <summary>
	/// Returns true only when at least one field was written. A null BirthDate from the server
	/// never equals the stored DateTime, so it always counts as a change and is stored as
	/// default(DateTime).
	/// </summary>
	public bool UpdateTanDetails(TanDetails details)
	{
		// If nothing in the data has changed, there's no need to update the preferences
		if (
			LicenceIdPadded == details.PaddedLicense
			&& Lastname == details.Lastname
			&& Firstname == details.Firstname
			&& BirthDate == details.BirthDate
			&& Address == details.Address
			&& Zip == details.Zip
			&& City == details.City
			&& Email == details.Email
			&& Rfid == details.Rfid
			&& Titles == details.Title)
		{
			return false;
		}

		// update values, which have been received from the server
		LicenceIdPadded = details.PaddedLicense;
		Lastname = details.Lastname;
		Firstname = details.Firstname;
		BirthDate = details.BirthDate.GetValueOrDefault();
		Address = details.Address;
		Zip = details.Zip;
		City = details.City;
		Email = details.Email;
		Rfid = details.Rfid;
		Titles = details.Title;


		return true;
	}

	/// <summary>
	/// Resets all preferences to their initial state.
	/// </summary>
	public void Reset()
	{
		// user preferences
		Ticket = null;
		// Each value goes through its setter, so subscribers get one PropertyChanged per field.
		LoginToken = null;
		Password = null;
		Stage = false;
		Lastname = null;
		Firstname = null;
		BirthDate = default(DateTime);
		Address = null;
		Zip = null;
		City = null;
		Email = null;
		Rfid = null;
		Titles = null;
		// Stored as 0 ticks.
		LastSync = DateTime.MinValue;

		LicenceIdPadded = null;
		LicenceDateTicks = 0L;

		// licence file is a bit different since it can be changed without the user knowing
		_licenceDetailsCache = null;
		// Written directly because LicenceFile has no setter. For that reason no PropertyChanged
		// is raised for it.
		_appSettings.AddOrUpdateValue(nameof(LicenceFile), null as string);
	}

	/// <summary>
	/// Dumps all preferences as serialized JSON
	/// </summary>
	/// <returns>JSON String of preferences</returns>
	public static string Dump(Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.Indented)
	{
		// Covers only public instance properties marked NorsavanPreference, read from Instance,
		// including Password and LoginToken.
		var s = JsonConvert.SerializeObject(
			typeof(CtPreferences)
				.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
				.Where(prop => prop.IsDefined(typeof(NorsavanPreference), false))
				.ToDictionary(info => info.Name, info => info.GetValue(Instance)),
			formatting); ;
		// Only the length is logged, never the serialized values.
		Console.WriteLine("Serialized preferences, length: " + s.Length);
		return s;
	}
}

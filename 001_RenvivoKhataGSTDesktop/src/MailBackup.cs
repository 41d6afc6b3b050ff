/*
 * Keeps mail backup settings and the result of the last send as two JSON files in a config folder.
 * Save writes the settings, protecting the password with ProtectedData for the current Windows
 * user. Send reads them back, checks the attachment, sends through MailSender, and then Stamp
 * records the outcome. StateJson joins that stamp with the settings into the status the screen
 * shows. IsDue(configDir) reads its answer from that same output. Forget removes both files.
 */
using System.IO;
using System.Text.Json;
using Renvivo.Licensing.Client;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// Sends KhataGST's encrypted backup file to an email address each week.
///
/// This is the provision that actually holds up if the computer is lost. The pen drive copy is
/// only as good as the pen drive, and the town-folder copy dies with the machine. An email in the
/// customer's own Gmail or Outlook sent SENT, goes to Sent Items, and stays there even when they
/// delete it the next day.
///
/// The password for the mail account is stored encrypted for the current Windows account.
/// </summary>
internal static class MailBackup
{
	private const string SettingsFile = "mail-backup.json";
	private const string StateFile = "mail-backup-state.json";

	/// <summary>
	/// Gmail and Outlook both refuse anything bigger, and the message then arrives with a note
	/// saying it was too large. A set of books does not reach 18 MB for years, but say so
	/// rather than let the send silently fail.
	/// </summary>
	public const long MaxAttachmentBytes = 18 * 1024 * 1024;

	/// <summary>
	/// Sending once a week means a person who sets this up and then restarts KhataGST more than
	/// once a day is not writing to their own inbox every time.
	/// </summary>
	public const int DefaultEveryDays = 7;
	/// <summary>
	/// Save, SettingsJson and IsDue all clamp the interval to this floor, so zero or negative days
	/// become DefaultEveryDays and never zero.
	/// </summary>
	public const int MinEveryDays = 1;

	private static string SettingsPath(string configDir) => Path.Combine(configDir, SettingsFile);
	private static string StatePath(string configDir) => Path.Combine(configDir, StateFile);

	/// <summary>
	/// PasswordProtected holds the base64 ProtectedData blob, or an empty string when none is set
	/// or protecting failed.
	/// </summary>
	private sealed record Settings(
		string Host,
		int Port,
		bool Ssl,
		string User,
		string PasswordProtected,
		string From,
		string To,
		bool Enabled,
		int EveryDays);

	/// <summary>
	/// At is a round-trip ("o") local timestamp; Ok and Error record the last Send, whether test or
	/// real.
	/// </summary>
	private sealed record State(string At, bool Ok, string Error, string To);

	/// <summary>
	/// A missing, unreadable or malformed file gives null, so every caller treats it as not
	/// configured.
	/// </summary>
	private static Settings? Read(string configDir)
	{
		try
		{
			var path = SettingsPath(configDir);
			return File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) : null;
		}
		catch { return null; }
	}

	private static void WriteJson(string path, object o)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// Writing to a .tmp file and then moving it over the target means an interrupted write
		// leaves the old file whole rather than half written.
		var tmp = path + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(o, new JsonSerializerOptions
		{
			WriteIndented = true,
			Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		}));
		File.Move(tmp, path, overwrite: true);
	}

	/// <summary>What the screen shows. The password is never sent back, only whether one is set.</summary>
	public static string SettingsJson(string configDir)
	{
		var s = Read(configDir);
		// Missing settings show defaults: port 587, SSL on, every 7 days, no password.
		return JsonSerializer.Serialize(new
		{
			configured = s is not null,
			enabled = s?.Enabled ?? false,
			host = s?.Host ?? "",
			port = s?.Port ?? 587,
			ssl = s?.Ssl ?? true,
			user = s?.User ?? "",
			from = s?.From ?? "",
			to = s?.To ?? "",
			everyDays = Math.Max(MinEveryDays, s?.EveryDays ?? DefaultEveryDays),
			hasPassword = !string.IsNullOrEmpty(s?.PasswordProtected),
		});
	}

	/// <summary>
	/// Saves the mail settings. A blank password means "keep the one already set", which is what
	/// happens when the screen is opened and saved without typing again.
	/// </summary>
	public static void Save(string configDir, string host, int port, bool ssl, string user,
		string password, string from, string to, bool enabled, int everyDays)
	{
		var existing = Read(configDir);
		string stored;
		if (string.IsNullOrEmpty(password))
		{
			// With no existing settings and a blank password the stored value is empty, so
			// hasPassword is false and Send refuses.
			stored = existing?.PasswordProtected ?? "";
		}
		else
		{
			stored = Protect(password);
		}

		WriteJson(SettingsPath(configDir), new Settings(
			(host ?? "").Trim(),
			port <= 0 ? 587 : port,
			ssl,
			(user ?? "").Trim(),
			stored,
			(from ?? "").Trim(),
			(to ?? "").Trim(),
			enabled,
			Math.Max(MinEveryDays, everyDays <= 0 ? DefaultEveryDays : everyDays)));
	}

	public static void Forget(string configDir)
	{
		// Each delete is guarded on its own, so failing to remove one file still lets the other
		// go.
		try { File.Delete(SettingsPath(configDir)); } catch { }
		try { File.Delete(StatePath(configDir)); } catch { }
	}

	private static string Protect(string? plain)
	{
		// Empty in gives empty out, and Unprotect turns that back into null, which Send reports as
		// an unreadable password.
		if (string.IsNullOrEmpty(plain)) return "";
		try
		{
			return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
				System.Text.Encoding.UTF8.GetBytes(plain), null,
				System.Security.Cryptography.DataProtectionScope.CurrentUser));
		}
		catch { return ""; }
	}

	private static string? Unprotect(string? stored)
	{
		if (string.IsNullOrEmpty(stored)) return null;
		try
		{
			// Decryption works only under the same Windows user; on another account the call
			// throws, this returns null, and Send asks for the password again.
			return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
				Convert.FromBase64String(stored), null,
				System.Security.Cryptography.DataProtectionScope.CurrentUser));
		}
		catch { return null; }
	}

	/// <summary>
	/// Sends the backup file. Returns "" on success or the reason it did not go.
	/// <paramref name="attachmentPath"/> is the encrypted .gstbackup file, not the database, so the
	/// message can be sent without anyone being worried about who reads it on the way.
	/// </summary>
	public static string Send(string configDir, string? attachmentPath, bool isTest)
	{
		var s = Read(configDir);
		if (s is null) return "Email backup is not set up yet.";
		if (string.IsNullOrWhiteSpace(s.Host)) return "No mail server is set.";
		if (string.IsNullOrWhiteSpace(s.To)) return "No address to send to.";

		var password = Unprotect(s.PasswordProtected);
		if (password is null) return "The saved password could not be read on this computer. Type it again.";

		// Test sends skip the file checks and attach nothing.
		if (!isTest)
		{
			if (!File.Exists(attachmentPath)) return "There is no backup file to send.";
			var size = new FileInfo(attachmentPath!).Length;
			if (size > MaxAttachmentBytes)
				return $"Your books are now {size / 1048576} MB, which is too big to email. " +
					"Use the pen drive copy instead.";
		}

		// An empty string back from MailSender means success; anything else is its reason,
		// returned unchanged.
		var error = MailSender.Send(
			new MailSender.Account(s.Host, s.Port, s.Ssl, s.User, password!, s.From),
			new MailSender.Message(
				s.To,
				isTest ? "KhataGST — test message" : $"KhataGST backup — {DateTime.Now:yyyy-MM-dd}",
				isTest
					? "This is the test message from KhataGST. If you can read this, your backup email is set up correctly.\r\n\r\nNothing is attached to this one."
					: "Attached is a backup of your KhataGST books.\r\n\r\n" +
					  "KEEP THIS MESSAGE. The file can only be opened by KhataGST, and it is how your books come back if this computer is lost.\r\n\r\n" +
					  "Taken on " + DateTime.Now.ToString("dd MMMM yyyy, HH:mm") + ".",
				isTest ? null : new[] { attachmentPath! }),
			30000);

		// A successful test attaches no backup, so only a failed test is stamped beside real sends;
		// the day count and the due flag follow the last backup that went.
		if (!isTest || error.Length > 0) Stamp(configDir, error.Length == 0, error, s.To);
		return error;
	}

	private static void Stamp(string configDir, bool ok, string error, string to)
	{
		try
		{
			// A failed state write is swallowed, so the send result is still returned.
			WriteJson(StatePath(configDir), new State(DateTime.Now.ToString("o"), ok, error, to));
		}
		catch { }
	}

	public static string StateJson(string configDir)
	{
		State? state = null;
		try
		{
			var path = StatePath(configDir);
			if (File.Exists(path)) state = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
		}
		catch { }

		// -1 means no good send on record. A failed last send also leaves -1, which IsDue counts
		// as due.
		int days = -1;
		if (state is not null && state.Ok && DateTime.TryParse(state.At, null,
			System.Globalization.DateTimeStyles.RoundtripKind, out var at))
		{
			// Whole days since the last good send, rounded down: 6 days 23 hours ago gives 6.
			days = (int)Math.Floor((DateTime.Now - at.ToLocalTime()).TotalDays);
		}

		var s = Read(configDir);
		bool enabled = s?.Enabled ?? false;

		return JsonSerializer.Serialize(new
		{
			configured = s is not null,
			enabled,
			to = state?.To ?? s?.To ?? "",
			at = state?.At ?? "",
			ok = state?.Ok ?? false,
			error = state?.Error ?? "",
			days,
			due = IsDue(s, days),
		});
	}

	/// <summary>
	/// True when the chosen number of days has passed since the last good copy, or none was ever
	/// sent. Used to nudge rather than to block, because pushing people towards a recent backup is
	/// kinder than stopping them starting work.
	/// </summary>
	private static bool IsDue(Settings? s, int days)
	{
		// Disabled or missing settings are never due.
		if (s is null || !s.Enabled) return false;
		if (days < 0) return true;
		var every = Math.Max(MinEveryDays, s.EveryDays <= 0 ? DefaultEveryDays : s.EveryDays);
		// With every at 7, day 6 is not due and day 7 is.
		return days >= every;
	}

	/// <summary>The address to put in the backup window, for whoever is about to use it.</summary>
	public static string AddressFor(string configDir) => Read(configDir)?.To ?? "";

	/// <summary>
	/// Whether a fresh offsite copy is worth making before the person carries on. Shared with
	/// <see cref="StateJson"/> so the nudge and the Settings line can never disagree.
	/// </summary>
	public static bool IsDue(string configDir)
	{
		var json = StateJson(configDir);
		try
		{
			using var d = JsonDocument.Parse(json);
			// Any parse failure reads as not due.
			return d.RootElement.GetProperty("due").GetBoolean();
		}
		catch { return false; }
	}
}

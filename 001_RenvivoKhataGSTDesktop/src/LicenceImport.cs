/*
 * Shows an open-file dialog, reads and verifies the licence the person picks, and only then copies
 * that same file into the app data folder under a fixed name. Every outcome, including exceptions,
 * comes back as a LicenceImportResult rather than a throw.
 */
using System.IO;
using Microsoft.Win32;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// Lets the customer bring a licence into KhataGST without touching the folder it lives in.
///
/// Most people never heard of AppData, and the old "click Re-check" left them stuck. So this
/// opens a plain Windows dialog on their Desktop, reads whatever file they pick, checks it really
/// is a KhataGST licence, and puts it where the programme looks for it.
/// </summary>
public sealed record LicenceImportResult(bool Ok, string Error, string Company)
{
	/// <summary>True when the person simply closed the dialog. Not an error; say nothing.</summary>
	public bool Cancelled => !Ok && Error.Length == 0;
}

public static class LicenceImport
{
	/// <summary>
	/// The fixed name the copy is written under; an existing file of that name is replaced.
	/// </summary>
	public const string FileName = "renvivo.lic";

	public static LicenceImportResult FromFileDialog(System.Windows.Window? owner, string appDataDir)
	{
		LicenceImportResult Fail(string message) => new LicenceImportResult(false, message, "");

		try
		{
			var pick = new OpenFileDialog
			{
				Title = "Choose the licence file we sent you",
				Filter = "KhataGST licence (*.lic)|*.lic|All files (*.*)|*.*",
			};
			// A false or null dialog result gives Ok false with an empty Error, which Cancelled
			// reads as a quiet close.
			if (pick.ShowDialog(owner) != true) return new LicenceImportResult(false, "", "");

			// Read it before trusting it.
			var file = LicenceEnvelope.ReadFile(pick.FileName);
			if (file is null)
				return Fail("That file is not a KhataGST licence, or it has been damaged.");

			var svc = new LicenceService(appDataDir, new System.Net.Http.HttpClient(), null, null);
			var result = svc.VerifyFile(file, out var payload);
			// Only Ok with a payload goes on; any result besides BadSignature or TooNewForApp gets
			// the generic message.
			if (result != LicenceVerifyResult.Ok || payload is null)
				return Fail(result == LicenceVerifyResult.BadSignature
					? "That licence file did not come from RENVIVO, or it has been altered."
					: result == LicenceVerifyResult.TooNewForApp
						? "That licence needs a newer version of KhataGST. Please update first."
						: "That licence file could not be read.");

			// A second copy under the name the rest of the programme looks for.
			Directory.CreateDirectory(appDataDir);
			// The folder is created first so a first run does not fail on a missing directory.
			File.Copy(pick.FileName, Path.Combine(appDataDir, FileName), overwrite: true);

			// Company name falls back to shop name, then to an empty string.
			return new LicenceImportResult(true, "", payload.RegisteredCompanyName ?? payload.ShopName ?? "");
		}
		catch (Exception x)
		{
			// Failures from the dialog, reading, verifying or copying all end here, with the
			// exception message appended.
			return Fail("The licence could not be imported: " + x.Message);
		}
	}
}

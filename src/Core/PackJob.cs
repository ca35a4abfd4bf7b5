using System.Text;

namespace GBAForge.Core;

public sealed class PackException(string message) : Exception(message) { }

/// <summary>
/// Turns a chosen ROM + launcher + editable metadata into an installable PS3 game: the file tree of the game
/// (EBOOT.BIN + the ROM + ICON0/PIC1/optional SND0/PARAM.SFO/gbaforge.ini + licenses and fonts), and the PKG
/// that the PS3 installs.
/// </summary>
public static class PackJob
{
	/// <summary>Name of a finished PKG's file: the GBA game's own title as far as its filename allows, then the
	/// Title ID the PS3 identifies it by.</summary>
	public static string OutputName(string title, string titleId)
	{
		char[] bad = Path.GetInvalidFileNameChars();
		// Characters Windows refuses in a file name become '_'; trailing dots are trimmed because
		// Windows drops them from names.
		var shown = new string(title.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
		// A title made only of spaces and dots would leave nothing before the ID.
		if (shown.Length == 0) shown = "GBA game";
		// Cut at 80 chars, or at 79 when the 80th would split a surrogate pair, so the name keeps
		// no half character.
		if (shown.Length > 80) shown = shown[..(char.IsHighSurrogate(shown[79]) ? 79 : 80)].Trim();
		return $"{shown} [{titleId}].pkg";
	}

	/// <summary>The PKGs go in a PKG folder beside the program. When that folder can't be placed there (an
	/// installation folder that's read-only, say: Program Files, or another user's), under the user's
	/// Documents instead, so saving never fails.</summary>
	public static string DefaultOutputFolder() => FolderBesideApp("PKG");

	/// <summary>A folder named <paramref name="name"/> next to the program, or under the user's Documents when
	/// that folder can't be made or isn't writable (an installation folder can be read-only: Program Files, or
	/// another user's).</summary>
	public static string FolderBesideApp(string name)
	{
		string beside = Path.Combine(AppContext.BaseDirectory, name);
		try
		{
			Directory.CreateDirectory(beside);
			// CreateDirectory also succeeds on an existing folder that can't be written to, so
			// writing is tested separately.
			if (TitleRegistry.CanWrite(beside)) return beside;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		// This folder isn't created here; Build creates whatever folder it's given.
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GBA Forge for PS3", name);
	}

	/// <summary>The reasons the PS3 would refuse this job, as they'd be read in the interface; empty when it's fine.
	/// <paramref name="crc"/> (the ROM's checksum) is what lets the Title ID be checked against games already made.
	/// <paramref name="others"/>, the rest of the list being edited, is what lets a Title ID shared by two entries
	/// be caught before either is saved.</summary>
	public static List<Problem> Check(GameJob job, TitleRegistry? registry, uint crc, IEnumerable<GameJob>? others = null)
	{
		var problems = new List<Problem>();

		// The limit counts UTF-8 bytes, not characters: 64 two-byte characters make 128 bytes and
		// are refused.
		string title = job.Title.Trim();
		if (title.Length == 0)
			problems.Add(new(Field.Title, Localizer.Translate("The title is empty.")));
		else
		{
			var refused = TitleText.Problem(title);
			if (refused != null) problems.Add(new(Field.Title, refused));
			else if (Encoding.UTF8.GetByteCount(title) > Sfo.TitleMaxBytes)
				problems.Add(new(Field.Title, Localizer.Translate("The title is longer than {0} bytes.", Sfo.TitleMaxBytes)));
		}

		if (!TitleIds.IsValid(job.TitleId))
			problems.Add(new(Field.TitleId, Localizer.Translate("Title ID \"{0}\" must be 4 capital letters and 5 digits (e.g. GBAF01234).", job.TitleId)));
		else if (TitleIds.IsReserved(job.TitleId))
			problems.Add(new(Field.TitleId, TitleIds.ReservedMessage(job.TitleId)));
		else
		{
			if (registry != null && registry.TakenByOther(job.TitleId, crc))
				problems.Add(new(Field.TitleId, Localizer.Translate("Title ID {0} was already used for \"{1}\": the two would install over each other.", job.TitleId, registry.TitleOf(job.TitleId)!)));
			// The list may contain this job itself, so it is skipped by reference; IDs are
			// compared exactly, case included.
			if (others != null && others.Any(o => !ReferenceEquals(o, job) && o.TitleId == job.TitleId))
				problems.Add(new(Field.TitleId, Localizer.Translate("Title ID {0} is used by another game in this list.", job.TitleId)));
		}

		return problems;
	}

	/// <summary>The two fields a problem can belong to, so the interface can mark them.</summary>
	public enum Field { Title, TitleId }

	/// <summary>A reason the PS3 would refuse.</summary>
	public sealed record Problem(Field Field, string Message);

	/// <summary>The file tree of one finished game, keyed by path relative to the tree's root, "/"-separated,
	/// in ordinal order.</summary>
	public static SortedDictionary<string, byte[]?> MakeTree(GameJob job, LauncherBundle launcher,
		TitleRegistry? registry, PackResult result, Action<string, double>? progress = null)
	{
		// Reports a (what, fraction of this job) step; a no-op when the interface isn't listening.
		void P(string what, double t) => progress?.Invoke(what, t);

		P(Localizer.Translate("Reading the ROM"), 0.02);
		RomInfo rom = RomInfo.Load(job.RomPath, out byte[] romData);
		result.Warnings.AddRange(rom.Warnings);

		// This runs only after the ROM is read, because the registry check needs its checksum;
		// duplicates within a list are left to the caller.
		var problems = Check(job, registry, rom.Crc32);
		if (problems.Count > 0)
			throw new PackException(string.Join(" ", problems.Select(p => p.Message)));

		string title = job.Title.Trim();
		P(Localizer.Translate("Making the art"), 0.10);
		byte[] icon = job.Icon0Path != null ? Art.FitImage(job.Icon0Path, 320, 176, result.Warnings) : Art.DefaultIcon0(title);
		byte[] pic = job.Pic1Path != null ? Art.FitImage(job.Pic1Path, 1920, 1080, result.Warnings) : Art.DefaultPic1(title);

		P(Localizer.Translate("Writing PARAM.SFO and gbaforge.ini"), 0.20);
		// Ordinal order keeps the layout independent of the user's culture; a folder's null entry
		// sorts before its contents, since a prefix sorts first.
		var tree = new SortedDictionary<string, byte[]?>(StringComparer.Ordinal)
		{
			["ICON0.PNG"] = icon,
			["PIC1.PNG"] = pic,
			["PARAM.SFO"] = Sfo.Build(title, job.TitleId),
			["USRDIR"] = null,
			["USRDIR/EBOOT.BIN"] = launcher.Eboot,		// The launcher.
		};
		string romFileName = "USRDIR/" + rom.RomFileName;
		tree[romFileName] = romData;
		tree["USRDIR/gbaforge.ini"] = Encoding.UTF8.GetBytes(
			GameConfig.Write(title, job.TitleId, rom.Crc32, rom.GameCode, job.Options, rom.RomFileName));
		tree["USRDIR/LICENSES"] = null;
		foreach ((string name, byte[] data) in launcher.Licenses) tree["USRDIR/LICENSES/" + name] = data;
		tree["USRDIR/fonts"] = null;
		foreach ((string name, byte[] data) in launcher.Fonts) tree["USRDIR/fonts/" + name] = data;
		if (job.Snd0Path != null)
			tree["SND0.AT3"] = Music.Load(job.Snd0Path, result.Warnings);

		result.ContentId = TitleIds.ContentId(job.TitleId, rom.GameCode);
		result.Crc32 = rom.Crc32;
		return tree;
	}

	/// <summary>The whole job, start to finish: the tree and the PKG itself, saved in
	/// <paramref name="outputFolder"/> under a name of its own.</summary>
	public static PackResult Build(GameJob job, LauncherBundle launcher, string outputFolder,
		TitleRegistry? registry, Action<string, double>? progress = null, CancellationToken ct = default)
	{
		// Every progress step is also a cancellation point, including those inside MakeTree and
		// during encryption.
		void P(string what, double f) { ct.ThrowIfCancellationRequested(); progress?.Invoke(what, f); }

		var result = new PackResult();
		var tree = MakeTree(job, launcher, registry, result, P);

		string title = job.Title.Trim();
		P(Localizer.Translate("Building the PKG"), 0.25);
		// Encryption fills 0.25 to 0.90 of the bar: halfway through it shows 0.575.
		byte[] pkg = PkgBuilder.Build(PkgBuilder.FromTree(tree), result.ContentId, true, f => P(Localizer.Translate("Encrypting the PKG"), 0.25 + 0.65 * f));

		P(Localizer.Translate("Saving"), 0.92);
		Directory.CreateDirectory(outputFolder);
		string path = Path.Combine(outputFolder, OutputName(title, job.TitleId));
		string partial = path + ".part";		// Written first and then put in place, so a PKG under its name is always complete.
		try
		{
			// Last chance to cancel; once writing starts, the PKG is saved and recorded.
			ct.ThrowIfCancellationRequested();
			File.WriteAllBytes(partial, pkg);
			File.Move(partial, path, overwrite: true);
		}
		finally
		{
			// After a successful move nothing is left to delete; a failed delete is ignored so it
			// can't hide the original exception.
			try { if (File.Exists(partial)) File.Delete(partial); } catch (Exception) { }
		}

		// Recorded only once the PKG is in place, so a failed save leaves the ID free.
		registry?.Record(job.TitleId, title, result.Crc32);

		result.OutputPath = path;
		result.Size = pkg.Length;
		P(Localizer.Translate("Done"), 1);
		return result;
	}
}

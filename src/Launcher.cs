/*
 * Two classes cooperate here: Release turns a signed release description into checked fields and
 * unpacks a downloaded archive, and Launcher is the window that uses it. When the window is shown,
 * Check scans local game folders on a worker thread, then fetches and verifies the remote
 * description. Install downloads each part into a temporary folder, hashes every part before
 * appending it, extracts and checks the archive, then moves the result into a new game folder.
 * RunGame hashes the executable again before starting it. Main can instead check an archive from
 * the command line and return an exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class Release {
	public string raw;
	public string version { get; set; }
	public int bytes { get; set; }
	public string sha256 { get; set; }
	public string exe { get; set; }
	public string[] parts { get; set; }
	public string Game { get { return "Battle Mounts v" + version + ".exe"; } }
	/// <summary>
	/// Reads from the stream's current position to its end and returns lowercase hex without
	/// dashes, so a 32-byte hash becomes 64 characters.
	/// </summary>
	public static string Digest(Stream s) {
		using (var sha = SHA256.Create())
			return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
	}
	/// <summary>
	/// A missing file counts as a mismatch instead of throwing, and the comparison is an exact
	/// string match, so expected digests must be lowercase hex.
	/// </summary>
	public static bool Matches(string path, string digest) {
		if (!File.Exists(path)) return false;
		using (var file = File.OpenRead(path)) return Digest(file) == digest;
	}
	public static Release Parse(string raw) {
		// The same serializer and its 32 KB length limit are used for both the envelope and the
		// decoded payload.
		var json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 };
		var envelope = json.Deserialize<Envelope>(raw);
		var payload = Convert.FromBase64String(envelope.payload);
		// The ephemeral key and PersistKeyInCsp = false keep the imported public key out of the
		// persistent key store.
		using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) {
			Flags = CspProviderFlags.CreateEphemeralKey
		})) using (var key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("releaseKey"))) {
			rsa.PersistKeyInCsp = false;
			rsa.FromXmlString(key.ReadToEnd());
			if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.signature))) throw new InvalidDataException("Bad signature");
		}
		// Fields are read only from the payload bytes that were just verified, and raw keeps the
		// whole envelope so FindLocal can verify it again later.
		var r = json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
		// The part count must equal bytes rounded up to 8 MiB pieces: for 20,000,000 bytes,
		// (20,000,000 + 8,388,607) / 8,388,608 = 3 parts. The size is capped at 512 MiB, and the
		// version needs three numeric parts and must be at least 0.26.0.
		if (!Regex.IsMatch(r.version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z") || new Version(r.version) < new Version("0.26.0")
			|| r.bytes <= 0 || r.bytes > 1024 * 1024 * 512 || r.parts.Length != (r.bytes + 8388607) / 8388608)
			throw new InvalidDataException();
		r.raw = raw;
		return r;
	}
	public void Extract(string zip, string stage) {
		// Checking the length first means a file of the wrong size fails without being hashed.
		if (new FileInfo(zip).Length != bytes || !Matches(zip, sha256)) throw new InvalidDataException();
		Directory.CreateDirectory(stage);
		using (var archive = ZipFile.OpenRead(zip)) {
			// Exactly two entries are allowed, and both must match the expected names, so the
			// archive can hold nothing besides these files. Each entry's declared size is capped
			// at 1 GiB.
			if (archive.Entries.Count != 2) throw new InvalidDataException();
			foreach (var name in new[] { Game, "GODOT-LICENSE.txt" }) {
				var e = archive.GetEntry(name);
				if (e == null || e.Length > 1024L * 1024 * 1024) throw new InvalidDataException();
				e.ExtractToFile(Path.Combine(stage, name));
			}
		}
		if (!Matches(Path.Combine(stage, Game), exe)) throw new InvalidDataException();
		// release.json is written last, so a staged folder contains it only after every check
		// above has passed.
		File.WriteAllText(Path.Combine(stage, "release.json"), raw);
	}
	class Envelope { public string payload { get; set; } public string signature { get; set; } }
}

internal class Launcher : Form {
	internal static readonly string Origin = Environment.GetEnvironmentVariable("LAUNCHER_ORIGIN") ?? "https://battle-mounts.example/";
	static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Battle Mounts");
	/// <summary>
	/// With redirects off, only the origin itself answers. The 8 MiB buffer limit equals the part
	/// size, so a response larger than one part fails.
	/// </summary>
	static HttpClient net = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
		Timeout = TimeSpan.FromSeconds(50), MaxResponseContentBufferSize = 8388608
	};
	/// <summary>
	/// available is the verified remote release or null, installed is the newest verified local
	/// copy, and installedPath is that copy's executable.
	/// </summary>
	Release available, installed;
	string installedPath;
	Button play, local;
	Label state, detail;
	ProgressBar bar;
	Image art;
	static Color navy = Color.FromArgb(9, 23, 41), mint = Color.FromArgb(74, 242, 201), gold = Color.FromArgb(255, 204, 71);
	static Font Face(int size, FontStyle style) { return new Font("Segoe UI", size, style, GraphicsUnit.Pixel); }
	Label Caption(string value, int x, int y, int width, int size, Color color, bool bold) {
		var l = new Label { Text = value, Location = new Point(x, y), Size = new Size(width, size * 2), Font = Face(size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color, AutoEllipsis = true };
		Controls.Add(l);
		return l;
	}
	Button ActionButton(string value, int x, int y, int width, int height, Color color) {
		var b = new Button { Text = value, Bounds = new Rectangle(x, y, width, height), Cursor = Cursors.Hand, BackColor = color, ForeColor = navy, FlatStyle = FlatStyle.Flat, Font = Face(17, FontStyle.Bold) };
		b.FlatAppearance.BorderSize = 0;
		Controls.Add(b);
		return b;
	}
	public Launcher() {
		Text = "Battle Mounts Launcher";
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		ClientSize = new Size(820, 550);
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		BackColor = navy;
		StartPosition = FormStartPosition.CenterScreen;
		DoubleBuffered = true;
		art = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("scene"));
		Caption("WINDOWS  /  FREE ALPHA", 28, 402, 480, 14, mint, true);
		state = Caption("Checking for updates…", 26, 428, 520, 24, Color.White, true);
		state.Height = 39;
		detail = Caption("Local play  ·  20 mounts  ·  7 arenas", 28, 470, 530, 15, Color.LightSteelBlue, false);
		bar = new ProgressBar { Bounds = new Rectangle(30, 510, 505, 6), Visible = false };
		Controls.Add(bar);
		play = ActionButton("CHECKING", 564, 419, 228, 63, gold);
		play.Enabled = false;
		local = ActionButton("Play installed version", 564, 492, 228, 36, mint);
		local.Visible = false;
		local.Click += (s, e) => RunGame();
		// If nothing is known yet, for example after an offline start, a click runs Check again
		// before choosing between installing and launching.
		play.Click += async (s, e) => {
			if (available == null && installed == null) await Check();
			if (NeedsUpdate()) await Install(); else if (installed != null) RunGame();
		};
		Shown += async (s, e) => await Check();
	}
	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);
		e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		// Scales a 1920×913-pixel region of the artwork into the 820×390 banner above the status
		// area.
		e.Graphics.DrawImage(art, new Rectangle(0, 0, 820, 390), 0, 0, 1920, 913, GraphicsUnit.Pixel);
		using (var brush = new SolidBrush(mint)) e.Graphics.FillRectangle(brush, 0, 389, 820, 3);
	}
	bool NeedsUpdate() {
		// An update is needed only for a strictly higher version: 0.27.0 remote against 0.26.3
		// installed is true, and equal versions are false.
		return available != null && (installed == null || new Version(available.version) > new Version(installed.version));
	}
	/// <summary>
	/// Each game-* folder has its stored envelope parsed again, so its signature and fields are
	/// rechecked, and its executable rehashed. The highest version wins, ties keep the first folder
	/// found, and folders failing any step are skipped.
	/// </summary>
	void FindLocal() {
		Directory.CreateDirectory(Home);
		installed = null;
		foreach (var dir in Directory.GetDirectories(Home, "game-*")) try {
			var r = Release.Parse(File.ReadAllText(Path.Combine(dir, "release.json")));
			if (installed != null && new Version(installed.version) >= new Version(r.version)) continue;
			var path = Path.Combine(dir, r.Game);
			if (!Release.Matches(path, r.exe)) continue;
			installed = r;
			installedPath = path;
		} catch (Exception) { }
	}
	async Task Check() {
		play.Enabled = false;
		available = null;
		state.Text = "Checking for updates…";
		try {
			await Task.Run(FindLocal);
			// The tick-count query makes every request URL distinct, which keeps caches from
			// serving an old description. A network, signature or validation failure all leave
			// available null.
			available = Release.Parse(await net.GetStringAsync(Origin + "release.json?check=" + DateTime.UtcNow.Ticks));
		} catch (Exception) { available = null; }
		RefreshButtons();
	}
	void RefreshButtons() {
		bar.Visible = false;
		// The secondary button appears only when an update is offered and an older verified copy
		// can still be played.
		local.Visible = NeedsUpdate() && installed != null;
		play.Enabled = true;
		if (NeedsUpdate()) {
			state.Text = "Battle Mounts  v" + available.version;
			// Sizes use decimal megabytes, so 20,000,000 bytes shows as 20.0 MB.
			detail.Text = String.Format("{0:0.0} MB  ·  Installs in your local app folder", available.bytes / 1000000.0);
			play.Text = installed == null ? "INSTALL GAME" : "UPDATE GAME";
		} else if (installed != null) {
			state.Text = "Ready to play  ·  v" + installed.version;
			detail.Text = available == null ? "Offline  ·  Update check unavailable" : "Up to date  ·  Press F1 in the hub for the tutorial";
			play.Text = "PLAY";
		} else {
			state.Text = "Can’t verify the latest release";
			detail.Text = "Check your connection and try again.";
			play.Text = "RETRY";
		}
	}
	async Task Install() {
		var r = available;
		play.Enabled = false;
		local.Visible = false;
		bar.Visible = true;
		bar.Value = 0;
		// Each attempt gets its own work folder, which the finally block deletes. On success the
		// staged files have already been moved out of it.
		var work = Path.Combine(Home, "fetch-" + Guid.NewGuid().ToString("N"));
		var stage = Path.Combine(work, "ready");
		var zip = Path.Combine(work, "release.zip");
		try {
			Directory.CreateDirectory(work);
			using (var file = File.Create(zip))
				for (int i = 0; i < r.parts.Length; i++) {
					state.Text = "Downloading v" + r.version;
					var part = await net.GetByteArrayAsync(Origin + "releases/" + r.version + "/part-" + i + ".bin");
					using (var memory = new MemoryStream(part))
						if (Release.Digest(memory) != r.parts[i]) throw new InvalidDataException();
					await file.WriteAsync(part, 0, part.Length);
					// After two of the three parts of a 20,000,000-byte release, the position is
					// 16,777,216, so the bar shows 83%.
					bar.Value = (int)(file.Position * 100 / r.bytes);
					detail.Text = String.Format("{0:0.0} of {1:0.0} MB  ·  {2}%", file.Position / 1000000.0, r.bytes / 1000000.0, bar.Value);
				}
			state.Text = "Verifying game files…";
			await Task.Run(() => r.Extract(zip, stage));
			// The game- prefix lets FindLocal find this folder, and the GUID keeps a reinstall of
			// the same version from clashing with an existing folder.
			var dir = Path.Combine(Home, "game-" + r.version + "-" + Guid.NewGuid().ToString("N"));
			Directory.Move(stage, dir);
			installed = r;
			installedPath = Path.Combine(dir, r.Game);
			RefreshButtons();
		} catch (Exception) {
			RefreshButtons();
			state.Text = "Installation interrupted";
			detail.Text = "Check your connection and free space, then retry.";
		} finally { try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch (IOException) { } }
	}
	void RunGame() {
		try {
			// Hashing again just before launch means a file changed since the last check is not
			// started. Any failure clears installed, so the buttons fall back to install or retry.
			if (!Release.Matches(installedPath, installed.exe)) throw new InvalidDataException();
			Process.Start(new ProcessStartInfo(installedPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installedPath) });
			Close();
		} catch (Exception) {
			installed = null;
			RefreshButtons();
			state.Text = "Could not start the game";
			detail.Text = "Check the files or reinstall the game.";
		}
	}
	[STAThread] static int Main(string[] args) {
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		// Usage: --verify followed by the release description and the archive path. The exit code
		// is 0 when the archive matches, 2 when its digest differs, and 1 when parsing, the
		// signature check or reading fails.
		if (args.Length == 3 && args[0] == "--verify")
			try {
				var r = Release.Parse(File.ReadAllText(args[1]));
				return Release.Matches(args[2], r.sha256) ? 0 : 2;
			} catch (Exception) { return 1; }
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.Run(new Launcher());
		return 0;
	}
}

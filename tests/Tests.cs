/*
 * Tests for the launcher's jobs and the rules they rest on. The window is driven as a user does, against
 * the origin stand-in from stubs/ on 127.0.0.1, with the launcher's home in a temporary folder. Prints a
 * line per test, then "N passed, N failed", and exits 1 when a test fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Tests {
	/// <summary>
	/// temp is unique per run through the GUID. Run deletes it before every test, and recreating
	/// home also recreates temp, so each test starts with no installed copies and no files from the
	/// last test.
	/// </summary>
	static string home, temp = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
	static string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe");
	static int port;
	[STAThread] static void Main() {
		// Binding to port 0 lets the system pick a free loopback port. The listener is stopped at
		// once so Origin.Serve can take that port later, though another process could claim it in
		// between.
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		// Set before the Launcher type is first used, since it reads both once.
		Environment.SetEnvironmentVariable("LAUNCHER_ORIGIN", "http://127.0.0.1:" + port + "/");
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
		// This is read only after XDG_DATA_HOME is set, so the folder follows that variable
		// wherever the runtime honours it.
		home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Battle Mounts");
		// Installing this context before any form exists means work posted to the current context
		// goes through the message loop, which Until pumps with Application.DoEvents.
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		// Exit at once: a normal shutdown under Mono sometimes aborts with SIGABRT after the last test.
		Environment.Exit(Run());
	}
	static int Run() {
		int passed = 0, failed = 0;
		// Tests are found by reflection as every non-public static method whose name ends in
		// "Test". Their order follows GetMethods, so no test may depend on another having run.
		foreach (var test in typeof(Tests).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.Name.EndsWith("Test"))) {
			if (Directory.Exists(temp)) Directory.Delete(temp, true);
			Directory.CreateDirectory(home);
			try { test.Invoke(null, null); passed++; Console.WriteLine("passed " + test.Name); }
			catch (TargetInvocationException e) { failed++; Console.WriteLine("FAILED " + test.Name + ": " + e.InnerException.Message); }
			// The forms are copied to a list first, because disposing a form removes it from
			// Application.OpenForms while the loop is running.
			foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
		}
		Console.WriteLine(passed + " passed, " + failed + " failed");
		return failed == 0 ? 0 : 1;
	}

	static void Assert(bool ok, string what) { if (!ok) throw new Exception(what); }
	/// <summary>
	/// Any exception counts as a refusal, whatever its cause.
	/// </summary>
	static void Refused(Action action, string what) {
		try { action(); } catch (Exception) { return; }
		throw new Exception("not refused: " + what);
	}
	/// <summary>
	/// Polls every 10 ms for up to 30 s and pumps the message loop between checks, so the window's
	/// work runs on this thread while the test waits. The failure text is built only on timeout.
	/// </summary>
	static void Until(Func<bool> done, Func<string> failure) {
		for (var end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(10)) {
			if (DateTime.Now > end) throw new Exception(failure());
			Application.DoEvents();
		}
	}
	/// <summary>
	/// Joins the texts of the visible top-level controls in Controls order, e.g. "UPDATE GAME |
	/// Play installed version", which is the form the Expect strings match.
	/// </summary>
	static string Visible(Launcher l) { return string.Join(" | ", l.Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Text)); }
	/// <summary>Waits until the main button is enabled and the window shows the text.</summary>
	static void Expect(Launcher l, string text) {
		// The first Button in Controls is taken as the main button. Contains("") is always true,
		// so Expect(l, "") in Open only waits for that button to become enabled.
		Until(() => l.Controls.OfType<Button>().First().Enabled && Visible(l).Contains(text), () => "expected \"" + text + "\", the window shows: " + Visible(l));
	}
	static Launcher Open() {
		var l = new Launcher();
		l.Show();
		Expect(l, "");
		return l;
	}
	/// <summary>
	/// First throws when no visible button has exactly this text, and that fails the test.
	/// </summary>
	static void Click(Launcher l, string text) { l.Controls.OfType<Button>().First(b => b.Visible && b.Text == text).PerformClick(); }
	static HttpListener Serve(string version, string game) { return new Origin(version, game).Serve(port); }
	static void Started(string dir) { Until(() => File.Exists(Path.Combine(dir, "started.txt")), () => "the game in " + dir + " did not start"); }
	/// <summary>
	/// A fixed seed keeps the data the same on every run. Random bytes hardly compress, so the
	/// archive is larger than Origin.Part (8,388,608) and is served in two parts.
	/// </summary>
	static string BigGame() {
		var data = new byte[9000000];
		new Random(1).NextBytes(data);
		var game = Path.Combine(temp, "big.exe");
		File.WriteAllBytes(game, data);
		return game;
	}
	/// <summary>Installs a release of the stand-in game through Release.Extract, as Install does.</summary>
	static string Install(string version) {
		// Builds the same archive and signed release that the server would. The folder name keeps
		// the "game-VERSION-" prefix that InstallAndUpdateTest checks.
		var origin = new Origin(version, standIn);
		var zip = Path.Combine(temp, version + ".zip");
		File.WriteAllBytes(zip, origin.archive);
		var dir = Path.Combine(home, "game-" + version + "-test");
		Release.Parse(origin.release).Extract(zip, dir);
		return dir;
	}
	/// <summary>Changes the first character of the signature.</summary>
	static string BadSignature(string release) {
		// 13 is the length of "signature":" with its quotes, so at points at the first base64
		// character. Swapping B and C always gives a different character there.
		var at = release.IndexOf("\"signature\":\"") + 13;
		return release.Substring(0, at) + (release[at] == 'B' ? 'C' : 'B') + release.Substring(at + 1);
	}
	static string Signed(string version, int bytes, int parts, string sha256 = "", string exe = "") {
		// Signs arbitrary field values with the real key, so Parse's checks after the signature
		// can be tried one at a time. parts only supplies a count of empty entries.
		return Origin.Sign(new JavaScriptSerializer().Serialize(new { version, bytes, sha256, exe, parts = new string[parts] }));
	}
	static byte[] Zip(params string[] names) {
		using (var memory = new MemoryStream()) {
			using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
				foreach (var name in names) using (var entry = zip.CreateEntry(name).Open()) entry.Write(Encoding.UTF8.GetBytes("game"), 0, 4);
			return memory.ToArray();
		}
	}

	static void StartupCheckTest() {
		var origin = new Origin("0.26.0", BigGame());
		using (origin.Serve(port)) {
			var l = Open();
			// Sizes use 1,000,000 bytes per MB with one decimal, so 9,012,345 bytes shows as 9.0.
			Expect(l, "Battle Mounts  v0.26.0 | " + (origin.archive.Length / 1000000.0).ToString("0.0") + " MB");
			Expect(l, "INSTALL GAME");
			Assert(!Visible(l).Contains("Play installed version"), "nothing is installed to play");
		}
	}
	static void InstallAndUpdateTest() {
		using (Serve("0.26.0", BigGame())) {
			var l = Open();
			Click(l, "INSTALL GAME");
			Expect(l, "PLAY");
			Assert(!Visible(l).Contains("Play installed version"), "no update is offered");
		}
		// Single also proves that no staging or second folder was left in home.
		var dir = Directory.GetDirectories(home).Single();
		Assert(Path.GetFileName(dir).StartsWith("game-0.26.0-"), "installed into " + dir);
		foreach (var name in new[] { "Battle Mounts v0.26.0.exe", "GODOT-LICENSE.txt", "release.json" })
			Assert(File.Exists(Path.Combine(dir, name)), name + " is missing");
		// A newer version on the origin turns the installed 0.26.0 into an update.
		using (Serve("0.27.0", standIn)) Expect(Open(), "UPDATE GAME");
	}
	static void PlayTest() {
		var dir = Install("0.26.0");
		using (Serve("0.26.0", standIn)) {
			var l = Open();
			Click(l, "PLAY");
			Started(dir);
			Assert(l.IsDisposed, "the launcher stays open");
			File.Delete(Path.Combine(dir, "started.txt"));
			l = Open();
			// Appending changes the exe's SHA-256, so it no longer matches the digest in its
			// release.json, and PLAY must refuse to start it.
			File.AppendAllText(Path.Combine(dir, "Battle Mounts v0.26.0.exe"), "changed");
			Click(l, "PLAY");
			Expect(l, "Could not start the game");
			Assert(!File.Exists(Path.Combine(dir, "started.txt")), "a changed game was started");
		}
	}
	static void PlayInstalledVersionTest() {
		var dir = Install("0.26.0");
		using (Serve("0.27.0", standIn)) {
			var l = Open();
			Expect(l, "UPDATE GAME | Play installed version");
			Click(l, "Play installed version");
			Started(dir);
		}
	}
	static void RetryTest() {
		var l = Open();
		// Nothing listens on the port yet, so the first check fails.
		Expect(l, "Can’t verify the latest release | Check your connection and try again. | RETRY");
		using (Serve("0.26.0", standIn)) {
			Click(l, "RETRY");
			Expect(l, "PLAY");
		}
	}
	static void VerifyTest() {
		var origin = new Origin("0.26.0", standIn);
		File.WriteAllText(Path.Combine(temp, "release.json"), origin.release);
		File.WriteAllText(Path.Combine(temp, "changed.json"), BadSignature(origin.release));
		File.WriteAllBytes(Path.Combine(temp, "release.zip"), origin.archive);
		File.WriteAllBytes(Path.Combine(temp, "other.zip"), new Origin("0.27.0", standIn).archive);
		// Expected exit codes: 0 for a matching pair, 2 for a validly signed release checked
		// against another version's archive, and 1 for a broken signature.
		foreach (var run in new[] { Tuple.Create("release.json release.zip", 0), Tuple.Create("release.json other.zip", 2), Tuple.Create("changed.json release.zip", 1) })
			using (var verify = Process.Start(new ProcessStartInfo(typeof(Launcher).Assembly.Location, "--verify " + run.Item1) { UseShellExecute = false, WorkingDirectory = temp })) {
				verify.WaitForExit();
				Assert(verify.ExitCode == run.Item2, "--verify " + run.Item1 + " exited " + verify.ExitCode);
			}
	}

	static void ParseRefusesTest() {
		// 8,388,609 bytes is one byte more than Part, so exactly two parts are needed. This call
		// is the passing baseline that each refused case departs from.
		Release.Parse(Signed("0.26.0", 8388609, 2));
		// 512 MiB is 64 parts of Part bytes, so 512 MiB + 1 needs 65 parts.
		foreach (var raw in new[] { BadSignature(Signed("0.26.0", 1, 1)), Signed("0.26", 1, 1), Signed("0.25.9", 1, 1), Signed("0.26.0", 0, 0),
			Signed("0.26.0", 512 * 1024 * 1024 + 1, 65), Signed("0.26.0", 8388609, 1) })
			Refused(() => Release.Parse(raw), raw);
	}
	static void ExtractRefusesTest() {
		var game = Encoding.UTF8.GetBytes("game");
		var good = Zip("Battle Mounts v0.26.0.exe", "GODOT-LICENSE.txt");
		var flipped = (byte[])good.Clone();
		// Flipping one bit keeps the length but changes the digest.
		flipped[0] ^= 1;
		var cases = new[] {
			Tuple.Create(good, good.Concat(new byte[1]).ToArray(), game, "wrong size"),
			Tuple.Create(good, flipped, game, "wrong digest"),
			Tuple.Create(Zip("Battle Mounts v0.26.0.exe", "GODOT-LICENSE.txt", "extra.txt"), (byte[])null, game, "extra entry"),
			Tuple.Create(Zip("Battle Mounts v0.26.0.exe", "README.txt"), (byte[])null, game, "missing entry"),
			Tuple.Create(good, good, Encoding.UTF8.GetBytes("other"), "exe digest"),
			Tuple.Create(good, good, game, null as string) };
		for (int i = 0; i < cases.Length; i++) {
			var c = cases[i];
			// Item1 is the signed archive, Item2 the bytes actually written (Item1 when null),
			// Item3 the expected exe content, and Item4 the reason, with null meaning success.
			var r = Release.Parse(Signed("0.26.0", c.Item1.Length, 1, Origin.Hex(c.Item1, 0, c.Item1.Length), Origin.Hex(c.Item3, 0, c.Item3.Length)));
			string zip = Path.Combine(temp, i + ".zip"), stage = Path.Combine(temp, "stage-" + i);
			File.WriteAllBytes(zip, c.Item2 ?? c.Item1);
			if (c.Item4 == null) r.Extract(zip, stage); else Refused(() => r.Extract(zip, stage), c.Item4);
			// release.json appears in the stage only after a successful extract.
			Assert(File.Exists(Path.Combine(stage, "release.json")) == (c.Item4 == null), "release.json after " + (c.Item4 ?? "success"));
		}
	}
	// The origin serves a lower version than the highest verified copy, so no update is offered.
	static void FindLocalAndNeedsUpdateTest() {
		Install("0.26.0");
		Install("0.27.0");
		// 0.28.0 fails its exe digest and 0.29.0 its signature, which leaves 0.27.0 as the highest
		// valid copy.
		File.AppendAllText(Path.Combine(Install("0.28.0"), "Battle Mounts v0.28.0.exe"), "changed");
		var json = Path.Combine(Install("0.29.0"), "release.json");
		File.WriteAllText(json, BadSignature(File.ReadAllText(json)));
		using (Serve("0.26.0", standIn)) Expect(Open(), "Ready to play  ·  v0.27.0 | Up to date");
	}
	static void PartDigestTest() {
		var origin = new Origin("0.26.0", standIn);
		// Corrupting the archive after signing makes part 0 disagree with its signed digest.
		origin.archive[0] ^= 1;
		using (origin.Serve(port)) {
			var l = Open();
			Click(l, "INSTALL GAME");
			Expect(l, "Installation interrupted");
		}
		// A failed download must not leave any folder in home.
		Assert(Directory.GetDirectories(home).Length == 0, "a folder is left behind");
	}
}

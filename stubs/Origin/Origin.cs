/*
 * Stand-in for the launcher's release origin server, which can't be had here. It packs a game file
 * into a release archive, signs the release description with the private key beside this file and
 * serves both over HTTP on 127.0.0.1, or writes them into a folder for the --verify command line.
 * Usage: Origin VERSION PORT [GAME]  or  Origin VERSION FOLDER [GAME]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class Origin {
	public const int Part = 8388608;
	public string version, release;
	public byte[] archive;
	static JavaScriptSerializer json = new JavaScriptSerializer();
	public Origin(string version, string game) {
		this.version = version;
		using (var memory = new MemoryStream()) {
			using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) {
				zip.CreateEntryFromFile(game, "Battle Mounts v" + version + ".exe");
				using (var license = new StreamWriter(zip.CreateEntry("GODOT-LICENSE.txt").Open())) license.Write("Stand-in for the engine's licence text.\n");
			}
			archive = memory.ToArray();
		}
		var parts = new List<string>();
		for (int i = 0; i < archive.Length; i += Part) parts.Add(Hex(archive, i, Math.Min(Part, archive.Length - i)));
		var exe = File.ReadAllBytes(game);
		release = Sign(json.Serialize(new { version, bytes = archive.Length, sha256 = Hex(archive, 0, archive.Length), exe = Hex(exe, 0, exe.Length), parts }));
	}
	public static string Hex(byte[] data, int offset, int count) {
		using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data, offset, count)).Replace("-", "").ToLowerInvariant();
	}
	/// <summary>Wraps a payload in the envelope the launcher verifies: RSA over SHA-256, both in base64.</summary>
	public static string Sign(string payload) {
		var bytes = Encoding.UTF8.GetBytes(payload);
		using (var rsa = new RSACryptoServiceProvider())
		using (var key = new StreamReader(typeof(Origin).Assembly.GetManifestResourceStream("releaseKey.private"))) {
			rsa.FromXmlString(key.ReadToEnd());
			return json.Serialize(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(rsa.SignData(bytes, "SHA256")) });
		}
	}
	/// <summary>Answers release.json whatever the query, each part of the archive, and 404 for anything else.</summary>
	public HttpListener Serve(int port) {
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		new Thread(() => {
			while (listener.IsListening) try {
				var context = listener.GetContext();
				var path = context.Request.Url.AbsolutePath;
				byte[] body = null;
				if (path == "/release.json") body = Encoding.UTF8.GetBytes(release);
				for (int i = 0; i * Part < archive.Length; i++)
					if (path == "/releases/" + version + "/part-" + i + ".bin") {
						body = new byte[Math.Min(Part, archive.Length - i * Part)];
						Array.Copy(archive, i * Part, body, 0, body.Length);
					}
				if (body == null) context.Response.StatusCode = 404;
				else context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			} catch (Exception) { }
		}) { IsBackground = true }.Start();
		return listener;
	}
	static void Main(string[] args) {
		var origin = new Origin(args[0], args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe"));
		int port;
		if (!int.TryParse(args[1], out port)) {
			Directory.CreateDirectory(args[1]);
			File.WriteAllText(Path.Combine(args[1], "release.json"), origin.release);
			File.WriteAllBytes(Path.Combine(args[1], "release.zip"), origin.archive);
			return;
		}
		origin.Serve(port);
		Console.WriteLine("Serving v" + origin.version + " on http://127.0.0.1:" + port + "/");
		Thread.Sleep(Timeout.Infinite);
	}
}

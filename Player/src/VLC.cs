/*
 * Drives libVLC through P/Invoke. The constructor loads the native libraries from a "vlc"
 * subfolder of the given home folder, builds a command line, and creates an instance, a media
 * player and an equalizer. LoadWithOptions turns a file path, a URL or an encoded cue clip into a
 * media object, adds options, attaches it and starts playback. Time, Length and Seek then shift
 * positions by the clip's in-point, so callers work in clip-relative milliseconds. Every string
 * handed to libVLC is first copied into unmanaged memory by UTF and freed in a finally after the
 * call, and Dispose sets the handles back to zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CS0067, CS0108, CS0219, CS0414, CS0649, CS1030, CS1400, CS1591, CA1416

internal class VLC : IDisposable {

	/// <summary>
	/// Names the native library for every DllImport below, and also for the existence check and
	/// explicit load in the constructor.
	/// </summary>
	const string D = "libvlc.dll";

	/// <summary>
	/// Windows loader calls the constructor uses so that libVLC and its dependencies resolve from
	/// the bundled folder.
	/// </summary>
	[DllImport("kernel32", CharSet=CharSet.Unicode)] static extern bool SetDllDirectory(string folder);
	[DllImport("kernel32", CharSet=CharSet.Unicode)] static extern IntPtr LoadLibrary(string file);
	/// <summary>
	/// Takes argc plus a pointer to an array of UTF-8 char pointers, which the constructor builds
	/// by hand.
	/// </summary>
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_new(int count, IntPtr args);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_release(IntPtr instance);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_media_player_new(IntPtr instance);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_release(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_media_new_path(IntPtr instance, IntPtr path);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_media_new_location(IntPtr instance, IntPtr location);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_release(IntPtr media);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_set_media(IntPtr player, IntPtr media);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_set_hwnd(IntPtr player, IntPtr window);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_media_player_play(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_pause(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_stop(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_media_player_get_state(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern long libvlc_media_player_get_time(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern long libvlc_media_player_get_length(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_set_time(IntPtr player, long value);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_audio_set_volume(IntPtr player, int value);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_media_player_set_rate(IntPtr player, float value);
	[DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int libvlc_video_get_track_count(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern uint libvlc_media_player_has_vout(IntPtr player);
	/// <summary>
	/// Width and height of 0 keep the video's own frame size; a nonzero return means the snapshot
	/// could not be requested.
	/// </summary>
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] private static extern int libvlc_video_take_snapshot(IntPtr player, uint number, IntPtr path, uint width, uint height);

	/// <summary>
	/// Adds a reference to the player handle; SnapshotAsync pairs it with
	/// libvlc_media_player_release in its task's finally.
	/// </summary>
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_retain(IntPtr player);

	public Task SnapshotAsync(string path) {
		var player = this.Player;
		// A zero handle means Dispose has already run.
		if(player == IntPtr.Zero) throw new ObjectDisposedException("Spilari");
		var destination = System.IO.Path.GetFullPath(path);
		// The temporary file sits in the destination's directory, so the final File.Replace or
		// File.Move stays within one directory and volume.
		var temporary = System.IO.Path.Combine(
			System.IO.Path.GetDirectoryName(destination),
			".alroza-frame-" + Guid.NewGuid().ToString("N") + ".png");
		// Retained synchronously, before the task is queued, so a Dispose that runs before the
		// task starts cannot free the handle the task uses.
		libvlc_media_player_retain(player);
		// libVLC blocks until its video output has written the file.
		// Keep the UI free while it does that and retain the player.
		return Task.Run(delegate {
			var pointer = UTF(temporary);
			try {
				if (libvlc_video_take_snapshot(player, 0, pointer, 0, 0) != 0)
					throw new Exception("Ekki tókst að vista myndramma. Bíddu þar til myndbandið er komið í spilun.");
				var timer = Stopwatch.StartNew ();
				bool confirmed = false;
				// Polls for up to 8 seconds at 40 ms intervals, roughly 200 attempts, until the
				// PNG decodes with a nonzero size.
				while (timer.Elapsed.TotalSeconds < 8) {
					try {
						// The using block disposes the image so the file handle is closed before
						// the file is moved.
						using (var test = System.Drawing.Image.FromFile (temporary)) {
							confirmed = test.Width > 0 && test.Height > 0;
						}
						if (confirmed)
							break;
					}
					catch (IOException) {} // It is still writing the PNG.
					catch (ArgumentException) {} // It is still writing the PNG.
					catch (OutOfMemoryException) {} // It is still writing the PNG.
					Thread.Sleep (40);
				}
				if (!confirmed)
					throw new Exception ("Myndramminn barst ekki frá spilunarvélinni.");
				// File.Replace requires an existing destination, hence the branch; the null backup
				// name means no backup copy is kept.
				if (File.Exists (destination))
					File.Replace (temporary, destination, null);
				else File.Move (temporary, destination);
			}
			finally {
				Marshal.FreeHGlobal (pointer);
				libvlc_media_player_release (player);
				// After a successful move the temporary file is gone; it only remains after a
				// failure or timeout. IOException is swallowed so cleanup cannot hide the
				// exception that ended the try.
				try { if (File.Exists (temporary)) File.Delete (temporary); }
				catch (IOException) {}
			}
		});
	}

	/// <summary>
	/// Returns a NUL-terminated UTF-8 copy in HGlobal memory that the caller must free with
	/// Marshal.FreeHGlobal; for example, "é" becomes 2 bytes plus the terminator, 3 bytes in all.
	/// </summary>
	static IntPtr UTF(string text) {
		var bytes = System.Text.Encoding.UTF8.GetBytes(text + "\0");
		var pointer = Marshal.AllocHGlobal(bytes.Length);
		Marshal.Copy(bytes, 0, pointer, bytes.Length);
		return pointer;
	}

	// libVLC 3's player states as libvlc_media_player_get_state returns them.
	public const int libvlc_state_buffering = (int)LibVLCState.Buffering, libvlc_state_playing = (int)LibVLCState.Playing, libvlc_state_paused = (int)LibVLCState.Paused,
		libvlc_state_stopped = (int)LibVLCState.Stopped, libvlc_state_ended = (int)LibVLCState.Ended, libvlc_state_error = (int)LibVLCState.Error;

	/// <summary>
	/// Public so callers can invoke the static libvlc_* imports directly; it is zero after Dispose.
	/// </summary>
	public IntPtr Player;
	IntPtr instance, eq;
	/// <summary>
	/// Clip bounds in milliseconds; clipEnd of -1 means there is no out-point.
	/// </summary>
	long clipStart;
	long clipEnd = -1;

	/// <summary>
	/// Non-headless shortcut: audio goes to directsound and no dummy video output is added.
	/// </summary>
	public VLC(string home, string visual = "none") : this(home, visual, false) {}

	public VLC(string home, string visual, bool headless) {
		var folder = System.IO.Path.Combine(home, "vlc");
		// Checked before any native load so a missing bundle gives a clear FileNotFoundException.
		if(!File.Exists(System.IO.Path.Combine(folder, D))) throw new FileNotFoundException("Spilunarvél vantar í forritsmöppuna.");
		SetDllDirectory(folder);
		// libvlccore is loaded before libvlc so the latter's dependency is already in memory;
		// later DllImport calls then bind to these modules from the bundled folder.
		if(LoadLibrary(System.IO.Path.Combine(folder, "libvlccore.dll")) == IntPtr.Zero ||
			LoadLibrary(System.IO.Path.Combine(folder, D)) == IntPtr.Zero) throw new Exception("Ekki tókst að hlaða spilunarvélinni.");
		// Set before libvlc_new so the new instance looks for plugins in the bundled folder.
		Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", System.IO.Path.Combine(folder, "plugins"));
		// Only "none" and "goom" pass through; any other name selects the generic "visual" module,
		// with that name used as the effect list. For example, "scope" gives --audio-visual=visual
		// --effect-list=scope, while "none" or "goom" keep effect-list=spectrum.
		var mode = visual == "none" ? "none" : (visual == "goom" ? "goom" : "visual");
		string[] commandLine = {"--ignore-config", "--aout=" + (headless ? "dummy" : "directsound"), "--audio-replay-gain-mode=none", "--audio-filter=",
			"--no-video-title-show", "--audio-visual=" + mode,
			"--effect-list=" + (mode=="visual" ? visual : "spectrum"), "--effect-width=1280", "--effect-height=720",
			"--goom-width=1280", "--goom-height=720"};
		// A video window would steal the keyboard from the application.
		if(headless) commandLine = commandLine.Concat(new[]{"--vout=dummy"}).ToArray();
		// Logging makes technical tests observable without changing normal use.
		if(Environment.GetEnvironmentVariable("ALROZA_VIDEO_LOG") != null) commandLine = commandLine.Concat(new[]{"--verbose=2",
			"--file-logging", "--logfile=" + Environment.GetEnvironmentVariable("ALROZA_VIDEO_LOG")}).ToArray();
		// One pointer slot per argument: the 11 base entries take 88 bytes on 64-bit, and the
		// optional headless and logging entries add 1 and 3 more.
		var args = Marshal.AllocHGlobal(IntPtr.Size * commandLine.Length);
		var native = new List<IntPtr>();
		try {
			for (int i = 0; i < commandLine.Length; i++) {
				var value = UTF(commandLine[i]);
				native.Add(value);
				Marshal.WriteIntPtr(args, i * IntPtr.Size, value);
			}
			instance = libvlc_new(commandLine.Length, args);
		} finally {
			foreach (var value in native) Marshal.FreeHGlobal(value);
			Marshal.FreeHGlobal(args);
		}
		if(instance == IntPtr.Zero) throw new Exception("Spilunarvélin ræstist ekki.");
		Player = libvlc_media_player_new(instance);
		eq = libvlc_audio_equalizer_new();
		if(Player == IntPtr.Zero || eq == IntPtr.Zero) throw new Exception("Spilari ræstist ekki.");
	}

	public void Load(string source) {LoadWithOptions(source, new string[0]);}

	/// <summary>
	/// Each call resets the clip bounds, so a plain path loaded after a cue clip plays from the
	/// start to the end.
	/// </summary>
	public void LoadWithOptions(string source, string[] options) {
		// A cue clip has an in-point and an out-point.
		clipStart = 0; clipEnd = -1;
		CueItem clip;
		// When the source decodes as a cue item, its underlying source and millisecond bounds
		// replace the given values.
		if(CueItem.TryDecode(source, out clip)) {source = clip.Source; clipStart = clip.StartMs; clipEnd = clip.EndMs;}
		// Any string containing "://" is treated as a URL and skips the local existence check.
		var location = source.Contains("://");
		if(!location && !File.Exists(source)) throw new FileNotFoundException("Skráin finnst ekki. Hún gæti hafa verið færð eða ekki sótt úr skýjageymslu.", source);
		// Local paths are made absolute before being handed to libVLC.
		var uri = UTF(location ? source : System.IO.Path.GetFullPath(source));
		IntPtr media;
		try {media = location ? libvlc_media_new_location(instance, uri) : libvlc_media_new_path(instance, uri);}
		finally {Marshal.FreeHGlobal(uri);}
		if(media == IntPtr.Zero) throw new Exception("Ekki tókst að opna miðilinn.");
		try {
			// Hardware decoding is switched off and wingdi output is set on every media, before
			// the caller's own options are added.
			MediaOption(media, ":avcodec-hw=none"); MediaOption(media, ":vout=wingdi");
			foreach (var option in options) MediaOption(media, option);
			// Milliseconds become seconds with invariant formatting so the decimal separator is
			// always a period, e.g. 90500 gives ":start-time=90.5".
			if(clipStart > 0) MediaOption(media, ":start-time=" + (clipStart / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture));
			if(clipEnd >= 0) MediaOption(media, ":stop-time=" + (clipEnd / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture));
			var soundFont = MediaCatalog.SoundFont();
			// An empty result from MediaCatalog.SoundFont adds no option.
			if(soundFont.Length > 0) MediaOption(media, ":soundfont=" + soundFont);
			libvlc_media_player_set_media(Player, media);
		} finally {libvlc_media_release(media);}
		if(libvlc_media_player_play(Player) != 0) throw new Exception("Spilarinn gat ekki byrjað spilun.");
	}

	/// <summary>
	/// Sets one band's amplification, then reapplies the whole equalizer to the player; neither
	/// return code is checked.
	/// </summary>
	public void Equalizer (uint band, float value) {
		libvlc_audio_equalizer_set_amp_at_index(eq, value, band);
		libvlc_media_player_set_equalizer(Player, eq);
	}

	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_video_set_aspect_ratio(IntPtr player, IntPtr ratio);

	public void Aspect (string ratio) {
		var text = UTF(ratio);
		try {libvlc_video_set_aspect_ratio(Player, text);} finally {Marshal.FreeHGlobal(text);}
	}

	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_add_slave(IntPtr player, uint type, IntPtr uri, int select);

	public void Subtitle (string path) {
		// The path is made absolute and turned into a file URI, the form add_slave expects.
		var uri = UTF(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);
		// Slave type 0 is subtitle in libVLC, and select 1 makes it the active subtitle track.
		try {if(libvlc_media_player_add_slave(Player, 0, uri, 1) != 0) throw new Exception("Spilarinn gat ekki bætt skjátextanum við.");}
		finally {Marshal.FreeHGlobal(uri);}
	}

	/// <summary>
	/// Playback is stopped before the release. Handles are zeroed so a second Dispose does nothing,
	/// and the instance is released last because the player was created from it.
	/// </summary>
	public void Dispose() {
		if(Player != IntPtr.Zero) {libvlc_media_player_stop(Player); libvlc_media_player_release(Player); Player = IntPtr.Zero;}
		if(eq != IntPtr.Zero) {libvlc_audio_equalizer_release(eq); eq = IntPtr.Zero;}
		if(instance != IntPtr.Zero) {libvlc_release(instance); instance = IntPtr.Zero;}
	}

	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_audio_equalizer_new();
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_audio_equalizer_release(IntPtr eq);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_audio_equalizer_set_amp_at_index(IntPtr eq, float amp, uint index);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_set_equalizer(IntPtr player, IntPtr eq);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_set_pause(IntPtr player, int pause);

	// Reads the metadata supplied by an Internet radio stream, such as a song title.
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_media_player_get_media(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_media_get_meta(IntPtr media, int meta);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_free(IntPtr ptr);
	[StructLayout(LayoutKind.Sequential)]
	private struct TrackInfo { public uint Codec; public int Id; public int Type; public int Profile, Level; public uint P1; public uint P2; }
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_get_tracks_info(IntPtr media, out IntPtr tracks);

	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_add_option(IntPtr media, IntPtr option);
	// Selects a title, such as a track on an audio CD, or a chapter on a DVD.
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_get_title_count(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_get_title(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_set_title(IntPtr player, int title);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_get_chapter_count(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_get_chapter(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_set_chapter(IntPtr player, int chapter);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_audio_get_volume(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_media_player_is_seekable(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_audio_get_track_description(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_video_get_spu_description(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_track_description_list_release(IntPtr list);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_audio_get_track(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_video_get_spu(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_audio_set_track(IntPtr player, int id);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_video_set_spu(IntPtr player, int id);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern long libvlc_audio_get_delay(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern long libvlc_video_get_spu_delay(IntPtr player);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_audio_set_delay(IntPtr player, long delay);
	[DllImport(D, CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_video_set_spu_delay(IntPtr player, long delay);
	[StructLayout(LayoutKind.Sequential)]
	struct Description {public int Id; public IntPtr Name; public IntPtr Next;}

	/// <summary>
	/// Reads up to 32768 bytes or to the first NUL and decodes them as UTF-8. The pointer is always
	/// passed to libvlc_free, and a zero pointer yields "".
	/// </summary>
	static string ReadUtf8(IntPtr ptr) {
		if(ptr == IntPtr.Zero) return "";
		try {int length = 0; while(length < 32768 && Marshal.ReadByte(ptr, length) != 0) length++;
			var bytes = new byte[length]; Marshal.Copy(ptr, bytes, 0, length); return System.Text.Encoding.UTF8.GetString(bytes).Replace("\0", "").Trim();}
		finally {libvlc_free(ptr);} }

	/// <summary>
	/// Returns an empty snapshot when no media is attached; otherwise it fills each metadata slot
	/// by index and builds one text line per track.
	/// </summary>
	public StreamSnapshot Metadata() {
		var result = new StreamSnapshot();
		// The returned media carries its own reference, which the outer finally releases.
		IntPtr media = libvlc_media_player_get_media(Player);
		if(media == IntPtr.Zero) return result;
		try {
			for(int i=0;i<result.Values.Length;i++) result.Values[i] = ReadUtf8(libvlc_media_get_meta(media, i));
			IntPtr list = IntPtr.Zero;
			try {int count = libvlc_media_get_tracks_info(media, out list); var rows = new System.Collections.Generic.List<string>();
				// At most 64 tracks are read, and none when libVLC returns a count of 0 or less or
				// no list.
				for(int i=0;i<Math.Min(64, count) && list != IntPtr.Zero;i++) {var track=(TrackInfo)Marshal.PtrToStructure(IntPtr.Add(list,i*Marshal.SizeOf(typeof(TrackInfo))),typeof(TrackInfo));
					// The codec is a four-character code read as ASCII bytes in memory order and
					// trimmed. Type 0 is shown as audio with channels and Hz, type 1 as video with
					// P2 × P1 (width × height, e.g. 1920 × 1080), and any other type as subtitle.
					var codec=Encoding.ASCII.GetString(BitConverter.GetBytes(track.Codec)).Trim('\0', ' '); rows.Add((track.Type==0?"Hljóð":track.Type==1?"Mynd":"Skjátexti")+": "+codec+
					(track.Type==0?" · "+track.P1+" rásir · "+track.P2+" Hz":(track.Type==1?" · "+track.P2+" × "+track.P1:"")));}
				result.Technical = string.Join(Environment.NewLine, rows);
			} finally {if(list != IntPtr.Zero) libvlc_free(list);}
		} finally {libvlc_media_release(media);}
		return result;
	}

	// Playback time within the selected clip.
	public long Time {get {return Math.Max(0, libvlc_media_player_get_time(Player) - clipStart);}}

	// The length of the selected clip.
	public long Length {get {var length = libvlc_media_player_get_length(Player);
		// With clipStart 10000, clipEnd 40000 and a 60000 ms media, this gives 30000. Without an
		// out-point it gives 50000, and a length of 0 or less gives 0.
		return length <= 0 ? 0 : Math.Max(0, (clipEnd >= 0 ? Math.Min(clipEnd, length) : length) - clipStart);}}

	/// <summary>
	/// Converts clip time to media time, e.g. Seek(5000) with clipStart 10000 sets 15000; negative
	/// times clamp to the in-point.
	/// </summary>
	public void Seek(long time) {libvlc_media_player_set_time(Player, clipStart + Math.Max(0, time));}

	/// <summary>
	/// Each option string is freed right after libvlc_media_add_option returns.
	/// </summary>
	void MediaOption(IntPtr media, string value) {
		var option = UTF(value);
		try {libvlc_media_add_option(media, option);} finally {Marshal.FreeHGlobal(option);}
	}

	// Moves to the next or previous chapter, or else title, if the media has any.
	public bool StepDisc(int step) {
		int items = libvlc_media_player_get_chapter_count(Player);
		int current = libvlc_media_player_get_chapter(Player);
		if(items > 1 && current + step >= 0 && current + step < items) {libvlc_media_player_set_chapter(Player, current + step); return true;}
		items = libvlc_media_player_get_title_count(Player);
		current = libvlc_media_player_get_title(Player);
		if(items > 1 && current + step >= 0 && current + step < items) {
			libvlc_media_player_set_title(Player, current + step);
			// Play is called in the ended state so the newly chosen title actually plays after the
			// media has finished.
			if(libvlc_media_player_get_state(Player) == libvlc_state_ended) libvlc_media_player_play(Player);
			return true;}
		return false;}

	/// <summary>
	/// Walks libVLC's linked list of audio or subtitle tracks and releases the whole list once in
	/// the finally. Names are read up to 4096 bytes, and an empty or missing name falls back to the
	/// track id as text.
	/// </summary>
	public MediaTrackChoice[] TrackChoices(bool subtitles) {
		var list = subtitles ? libvlc_video_get_spu_description(Player) : libvlc_audio_get_track_description(Player);
		var result = new List<MediaTrackChoice>();
		try {
			for(var pointer=list; pointer != IntPtr.Zero; ) {
				var item = (Description)Marshal.PtrToStructure(pointer, typeof(Description));
				string name = "";
				if(item.Name != IntPtr.Zero) {
					int length = 0;
					while(length < 4096 && Marshal.ReadByte(item.Name, length) != 0) length++;
					byte[] bytes = new byte[length];
					Marshal.Copy(item.Name, bytes, 0, length);
					name = System.Text.Encoding.UTF8.GetString(bytes);
				}
				result.Add(new MediaTrackChoice{Id = item.Id, Name = name.Length > 0 ? name : item.Id.ToString()});
				pointer = item.Next;
			}
		} finally {if(list != IntPtr.Zero) libvlc_track_description_list_release(list);}
		return result.ToArray();
	}
}

// libvlc_state_t of libVLC 3, in its numbering (the Tick state table follows the same order).
internal enum LibVLCState { Nothing, Opening, Buffering, Playing, Paused, Stopped, Ended, Error }

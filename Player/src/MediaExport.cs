using System;
using System.IO;
using System.Threading;

/// <summary>
/// Converts a local file to mp4, wav or flac, or records a stream to ts, with the bundled engine's
/// stream output. The engine is headless, so nothing is heard or shown while it works.
/// </summary>
static class MediaExport {
    public static void Run(string home, string source, string target, string format, bool recording, CancellationToken token, Func<bool> saveRequested, Action<long, long> progress) {
        // Backslashes and quotes are escaped because libVLC unescapes quoted chain values.
        var file = "dst='" + target.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        var chain = recording ? "#std{access=file,mux=ts," + file + "}"
            : format == "mp4" ? "#transcode{vcodec=h264,acodec=mp4a,ab=192}:std{access=file,mux=mp4," + file + "}"
            : format == "wav" ? "#transcode{vcodec=none,acodec=s16l}:std{access=file,mux=wav," + file + "}"
            : "#transcode{vcodec=none,acodec=flac}:std{access=file,mux=raw," + file + "}";
        using (var vlc = new VLC(home, "none", true)) {
            vlc.LoadWithOptions(source, new[] { ":sout=" + chain });
            while (true) {
                if (token.IsCancellationRequested) {
                    // The engine is released first so that it closes the file it is writing.
                    vlc.Dispose();
                    if (File.Exists(target)) File.Delete(target);
                    throw new OperationCanceledException(token);
                }
                // Stopping a recording closes the file, which is kept.
                if (recording && saveRequested()) return;
                int state = VLC.libvlc_media_player_get_state(vlc.Player);
                if (state == VLC.libvlc_state_ended) return;
                if (state == VLC.libvlc_state_error) throw new Exception(recording ? "Ekki tókst að vista streymið." : "Ekki tókst að umbreyta miðlinum.");
                // A live stream has no length, so its total is 0.
                progress(vlc.Time, vlc.Length);
                Thread.Sleep(250);
            }
        }
    }
}

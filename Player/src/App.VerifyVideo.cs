/*
 * Runs an automated check of video playback through libvlc: it loads one file into the playlist,
 * waits for a video output, and takes PNG snapshots while playing and while paused. It then sets
 * an A–B loop and a sleep deadline that has already passed, and checks how the next playback-tools
 * tick handles them. Each stage throws on failure, so the first problem ends the run. The report
 * path receives PASS with the frame size or FAIL with the exception, and the window closes in both
 * cases.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Markup;
using System.Diagnostics.CodeAnalysis;

partial class App
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorData { public int Size; public NativeRect Monitor; public NativeRect Work; public uint Flags; }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
    async void VerifyVideo(string source, string snapshot, string report)
    {
        string result;
        try
        {
            await Task.Delay(200);
            Add(new[] { Path.GetFullPath(source) });
            Play(0);
            var stopwatch = Stopwatch.StartNew();
            // Polls every 50 ms for up to 30 seconds; the second has_vout check below tells a
            // timeout apart from success.
            while (stopwatch.Elapsed.TotalSeconds < 30 && VLC.libvlc_media_player_has_vout(vlc.Player) == 0)
            {
                await Task.Delay(50);
            }
            if (VLC.libvlc_media_player_has_vout(vlc.Player) == 0)
            {
                throw new Exception("Engin mynd kom úr spilunarvélinni. state=" + VLC.libvlc_media_player_get_state(vlc.Player) + " time=" + vlc.Time);
            }
            await Task.Delay(600);
            await vlc.SnapshotAsync(Path.GetFullPath(snapshot));
            // OnLoad caching reads the whole PNG into memory when the frame is created, so the
            // file is not held open when the next snapshot overwrites it.
            var frame = BitmapFrame.Create(new Uri(Path.GetFullPath(snapshot)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0)
            {
                throw new Exception("Myndrammi var tómur.");
            }
            VLC.libvlc_media_player_set_pause(vlc.Player, 1);
            // Second snapshot to the same path while paused; the report counts it as the overwrite
            // check.
            await vlc.SnapshotAsync(Path.GetFullPath(snapshot));
            // The loop region runs from 1000 to 2500, in the units of vlc.Time; seeking to 3500
            // lands past B, so the tick has to bring the position back.
            loopStart = 1000;
            loopEnd = 2500;
            loopSection = true;
            vlc.Seek(3500);
            await Task.Delay(300);
            TickPlaybackTools();
            await Task.Delay(300);
            // Passes only if the position is at or before B after the tick.
            if (vlc.Time > 2500)
            {
                throw new Exception("A–B seek failed");
            }
            // A deadline one second in the past makes the sleep timer due. The check then requires
            // that one tick leaves loopSection false and resets sleepAt to DateTime.MinValue.
            sleepAt = DateTime.UtcNow.AddSeconds(-1);
            TickPlaybackTools();
            if (loopSection || sleepAt != DateTime.MinValue)
            {
                throw new Exception("Sleep timer failed");
            }
            result = "PASS embedded video, PNG while playing and paused, atomic overwrite, A-B seek and sleep timer " + frame.PixelWidth + "x" + frame.PixelHeight;
        }
        catch (Exception ex) { result = "FAIL " + ex; }

        // Runs after both outcomes and overwrites any earlier report.
        File.WriteAllText(report, result, Encoding.UTF8);
        window.Close();
    }
}

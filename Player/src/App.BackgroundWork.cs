/*
 * Runs the player's slow jobs off the UI thread and applies their results back on it. These jobs
 * are frame snapshots, update checks and downloads, HTTP stream header probes, station status
 * polls and playlist tag reading. After each awaited Task.Run the code rechecks closing, and the
 * media jobs also compare a mediaGeneration captured at the start, so late results after shutdown
 * or a media change are dropped. Busy flags keep a job from running twice at once. Errors end up
 * as status text or are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

internal partial class App {
    /// <summary>
    /// With no video output it throws, so the message reaches the status line through the catch;
    /// finally re-enables the button even when the dialog is cancelled.
    /// </summary>
    private async void Snapshot() { Button button = Get<Button>("Snapshot"); try { if (VLC.libvlc_media_player_has_vout(vlc.Player) == 0u) throw new Exception("Engin mynd í spilun."); var file = new SaveFileDialog { Title = "Vista myndramma", Filter = "PNG mynd|*.png", FileName = "Alroza-myndrammi.png" }; if (file.ShowDialog(window) != true) return; button.IsEnabled = false; await vlc.SnapshotAsync(file.FileName); if (!closing) Text("Status", "Myndrammi vistaður."); } catch (Exception error) { if (!closing) Text("Status", error.Message); } finally { if (!closing) button.IsEnabled = true; } }
    /// <summary>
    /// A manual check reports through message boxes; an automatic one stays quiet when current and
    /// stops before downloading unless AutoUpdates is on.
    /// </summary>
    private async void CheckForUpdates(bool manual)
    {
        if (updateBusy)
        {
            if (manual) Text("Status", "Leit eða niðurhal uppfærslu er þegar í gangi.");
            return;
        }
        // Set before the first await, so a second call made while this one is suspended sees it
        // and leaves; finally always clears it.
        updateBusy = true;
        try
        {
            Text("Status", "Leita að uppfærslum…");
            ReleaseInfo release = await Task.Run(() => UpdateFiles.Fetch());
            if (closing) return;
            Version installed = UpdateFiles.Normalize(Assembly.GetExecutingAssembly().GetName().Version);
            Version available = UpdateFiles.Normalize(new Version(release.version));
            if (available <= installed)
            {
                Text("Status", "Alroza Spilarinn er uppfærður · " + installed.ToString(3));
                if (manual) MessageBox.Show(window, "Þú ert með nýjustu útgáfuna: " + installed.ToString(3), "Uppfærslur");
                return;
            }
            if (!manual && !AutoUpdates) return;
            // The progress callback runs on the worker thread, so the status update is posted to
            // the window's dispatcher.
            string installer = await Task.Run(() => UpdateFiles.Download(release, UpdateDirectory, percent =>
                window.Dispatcher.BeginInvoke(new Action(() => { if (!closing) Text("Status", "Sæki útgáfu " + release.version + " · " + percent + "%"); }))));
            // AutoUpdates is read again because it may have been turned off while the download
            // ran.
            if (closing || !manual && !AutoUpdates) return;
            // The installer is only recorded here; the status text says it is installed when the
            // player closes.
            pendingInstaller = installer;
            pendingRelease = release;
            manualPending = manual;
            Text("Status", "Útgáfa " + release.version + " tilbúin · sett upp við lokun. Kerfið biður um stjórnandasamþykki.");
            // Choosing Yes closes the window, which starts the close path for the pending
            // installer.
            if (manual && MessageBox.Show(window, "Útgáfa " + release.version + " hefur verið sótt og heilleikaprófuð.\n\nSetja hana upp núna? Spilarinn lokast og Kerfið biður um stjórnandaaðgang. Ef þú velur Nei bíður uppfærslan þar til þú lokar spilaranum.", "Uppfærsla tilbúin", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                window.Close();
        }
        catch (Exception error)
        {
            if (!closing)
            {
                Text("Status", manual ? "Uppfærslur: " + error.Message : "Næsta sjálfvirka uppfærsluleit bíður nettengingar.");
                if (manual) MessageBox.Show(window, error.Message, "Ekki náðist samband við uppfærsluþjón");
            }
        }
        finally { updateBusy = false; }
    }
    private async void FetchStreamHeadersAsync(string source) {
        // Captured before any await, so the result can be matched to the media that was current
        // when the probe began.
        int generation = mediaGeneration;
        Uri uri;
        // Only absolute http or https sources are probed; a local path or relative string returns
        // at once.
        if (!Uri.TryCreate(source, UriKind.Absolute, out uri) || uri.Scheme != "http" && uri.Scheme != "https") return;
        try {
            System.Collections.Generic.Dictionary<string, string> headers = await Task.Run(delegate {
                System.Collections.Generic.Dictionary<string, string> values = new System.Collections.Generic.Dictionary<string, string>();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 8000; request.ReadWriteTimeout = 8000;
                request.UserAgent = "AlrozaSpilarinn/0.9.4";
                // Icy-MetaData 0 asks an Icecast/Shoutcast server not to mix metadata blocks into
                // the body.
                request.Headers["Icy-MetaData"] = "0";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    string[] names = new string[] { "icy-name","icy-description","icy-genre","icy-br","icy-url","icy-logo","icy-logo-url","x-audiocast-logo","ice-audio-info","Content-Type" };
                    // Keys are stored lower-cased, and blank headers are left out.
                    for (int index = 0; index < names.Length; index++) { string name = names[index]; string headerValue = response.Headers[name]; if (!String.IsNullOrWhiteSpace(headerValue)) values[name.ToLowerInvariant()] = headerValue.Trim(); }
                    string[] iconNames = new string[] { "icy-logo", "icy-logo-url", "x-audiocast-logo" };
                    foreach (string name in iconNames) {
                        string value;
                        // The first logo header that resolves wins. It is resolved against
                        // ResponseUri, the address after redirects, so "/logo.png" becomes
                        // absolute, and it is stored under icy-logo.
                        Uri resolved; if (values.TryGetValue(name, out value) && Uri.TryCreate(response.ResponseUri, value, out resolved)) { values["icy-logo"] = resolved.AbsoluteUri; break; }
                    }
                }
                return values;
            });
            // Setting nextMetadata to MinValue makes the next metadata refresh due at once.
            if (!closing && generation == mediaGeneration) { streamHeaders = headers; nextMetadata = DateTime.MinValue; }
        } catch (Exception) { }
    }
    private async void FetchAlrozaStatusAsync(string source)
    {
        int generation=mediaGeneration;
        // At most one status fetch runs per media generation, and none runs before
        // nextAlrozaStatus. Setting the delay to 60 seconds up front throttles retries after a
        // failure. Success shortens it to 5 seconds.
        if(statusBusyGeneration==generation || DateTime.UtcNow<nextAlrozaStatus) return;
        statusBusyGeneration=generation;
        nextAlrozaStatus=DateTime.UtcNow.AddSeconds(60);
        try
        {
            AlrozaStation next=await Task.Run(()=>AlrozaStation.Fetch(source));
            // On success the next poll may come after 5 seconds instead of 60. A null result keeps
            // the 60-second wait, and finally releases the busy marker only if this generation
            // still holds it.
            if(!closing && generation==mediaGeneration && next!=null) {alrozaStation=next;nextAlrozaStatus=DateTime.UtcNow.AddSeconds(5);nextMetadata=DateTime.MinValue;}
        }
        catch(Exception) {} finally { if(statusBusyGeneration==generation)statusBusyGeneration=-1; }
    }
    private async void ReadQueuedTags()
    {
        if (closing) return;
        // Streams, discs and images are skipped. The tagQueued set stops a track from being queued
        // twice across calls.
        foreach (Track track in tracks)
            if (track.Kind != "STREYMI" && track.Kind != "DISKUR" && track.Kind != "MYND" && tagQueued.Add(track)) tagQueue.Enqueue(track);
        // A loop that is already running drains the tracks just queued, so a second loop is not
        // started.
        if (tagQueueBusy) return;
        tagQueueBusy = true;
        try
        {
            while (tagQueue.Count > 0 && !closing)
            {
                Track track = tagQueue.Dequeue();
                // Tracks removed from the playlist while waiting are skipped without reading the
                // file.
                if (!tracks.Contains(track)) continue;
                TagDocument document = await Task.Run(() => MediaTags.Read(track.Source));
                if (closing) return;
                // The track now playing is not overwritten here, because its metadata comes from
                // ReadLocalMetadataAsync.
                if (tracks.Contains(track) && (current < 0 || current >= tracks.Count || tracks[current] != track))
                {
                    string title, performers;
                    document.Values.TryGetValue("Title", out title);
                    document.Values.TryGetValue("Performers", out performers);
                    string name = string.IsNullOrWhiteSpace(title) ? track.Name : title;
                    // With performers "A" and title "B" the name becomes "A - B"; with no title,
                    // the track's own name is used.
                    if (!string.IsNullOrWhiteSpace(performers)) name = performers + " - " + name;
                    string detail = TagDetail(document);
                    track.SetMetadata(name, detail.Length > 0 ? detail : null);
                }
            }
        }
        catch (Exception) { }
        finally { tagQueueBusy = false; }
    }
    private async void ReadLocalMetadataAsync(string source, int generation) {
        try {
            TagDocument document = await Task.Run<TagDocument>(delegate{return MediaTags.Read(source);});
            // The source is compared as well as the generation, so a document for a file that is
            // no longer current is discarded.
            if (closing || generation != mediaGeneration || current < 0 || tracks[current].Source != source) return;
            localTagDocument = document; if (document.Cover != null) { var image = MediaTags.DecodeCover(document.Cover); if (image != null) ApplyMediaArtwork(image, "Plötuumslag · " + document.CoverOrigin); }
            ApplyLocalInfo(vlc.Metadata());
        } catch (Exception) { }
    }
}

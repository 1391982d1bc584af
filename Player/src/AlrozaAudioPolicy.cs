using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

/// <summary>
/// Windows can mute or lower this process's own audio session in the volume mixer; the player
/// keeps it unmuted at full session volume, so its own slider alone governs loudness.
/// </summary>
static class AlrozaAudioPolicy {
    public static void ProtectCurrentProcess() {
        int process = Process.GetCurrentProcess().Id;
        try {
            using (var devices = new MMDeviceEnumerator())
                // Each device is released, with its session manager, since this runs every two seconds.
                foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)) using (device) {
                    var sessions = device.AudioSessionManager.Sessions;
                    for (int i = 0; i < sessions.Count; i++) {
                        var session = sessions[i];
                        if (session.GetProcessID != process) continue;
                        if (session.SimpleAudioVolume.Mute) session.SimpleAudioVolume.Mute = false;
                        if (session.SimpleAudioVolume.Volume < 1) session.SimpleAudioVolume.Volume = 1;
                    }
                }
        }
        // Without Core Audio (no device, or the service stopped) there is nothing to protect; the
        // tick calls this every two seconds from an async void, where an exception would end the app.
        catch (COMException) { }
        catch (NotSupportedException) { }
    }
}

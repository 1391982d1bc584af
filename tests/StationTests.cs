using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class StationTests {
    const string Status = "{\"station\":\"Útvarp Akranes\",\"slogan\":\"Alltaf í loftinu\",\"title\":\"Lag dagsins\",\"stream\":\"/radio/live\",\"logoVersion\":3,\"listeners\":12,\"bitrate\":128}";

    // Station status: status.json beside the stream names the station and its logo address.
    [Fact]
    public void AStationStatusIsReadBesideItsStream() {
        using (var server = new Serve(new Dictionary<string, string> { { "/radio/status.json", Status } })) {
            var station = AlrozaStation.Fetch(server.Root + "radio/live");
            Assert.Equal("Útvarp Akranes", station.station);
            Assert.Equal(12, station.listeners);
            Assert.Equal(server.Root + "radio/logo.png?v=3", station.Logo);
        }
    }

    [Fact]
    public void NoStatusAndAddressesWithCredentialsGiveNoStation() {
        using (var server = new Serve(new Dictionary<string, string>())) {
            Assert.Null(AlrozaStation.Fetch(server.Root + "radio/live"));
            Assert.Equal(new[] { "/radio/status.json", "/status.json" }, server.Asked);
        }
        Assert.Null(AlrozaStation.Fetch("http://user:secret@127.0.0.1:9/radio/live"));
        Assert.Null(AlrozaStation.Fetch("rtsp://127.0.0.1/radio/live"));
    }

    [Theory]
    [InlineData("{\"logoVersion\":1,\"stream\":\"/radio/live\"}")]
    [InlineData("{\"station\":\"A\",\"stream\":\"/radio/live\"}")]
    [InlineData("{\"station\":\"A\",\"logoVersion\":-1,\"stream\":\"/radio/live\"}")]
    [InlineData("{\"station\":\"A\",\"logoVersion\":1,\"stream\":\"//evil.example/radio/live\"}")]
    [InlineData("{\"station\":\"A\",\"logoVersion\":1,\"stream\":\"radio/live\"}")]
    [InlineData("{\"station\":\"A\",\"logoVersion\":1,\"stream\":\"/other/live\"}")]
    public void StatusThatIsNotThisStreamsIsRefused(string json) {
        Assert.Throws<InvalidDataException>(() => AlrozaStation.Parse(Encoding.UTF8.GetBytes(json), new Uri("http://radio.example/radio/status.json"), new Uri("http://radio.example/radio/live")));
    }

    [Fact]
    public void StatusFromAnotherServerOrTooLargeIsRefused() {
        var bytes = Encoding.UTF8.GetBytes(Status);
        Assert.Throws<InvalidDataException>(() => AlrozaStation.Parse(bytes, new Uri("http://radio.example:8080/radio/status.json"), new Uri("http://radio.example/radio/live")));
        Assert.Throws<InvalidDataException>(() => AlrozaStation.Parse(new byte[65_537], new Uri("http://radio.example/radio/status.json"), new Uri("http://radio.example/radio/live")));
        // A server mounted below the root names its stream from the root of the mount.
        Assert.Equal("Útvarp Akranes", AlrozaStation.Parse(Encoding.UTF8.GetBytes(Status.Replace("/radio/live", "/live")), new Uri("http://radio.example/radio/status.json"), new Uri("http://radio.example/radio/live")).station);
    }
}

/*
 * Tests the media side against real files that ffmpeg writes into a fresh temporary folder for
 * each test instance, which Dispose deletes. It covers Probe reading a clip and parsing ffmpeg's
 * text, and the viewer playing, pausing, seeking and ending a video. It also checks that sound
 * reaches the output device and is silenced by mute, and that Return hands each kind to the
 * editor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class MediaTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "media-" + Guid.NewGuid().ToString("N"));

    public MediaTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    private string Make(string name, string input)
    {
        string path = Path.Combine(folder, name);
        // Runs ffmpeg with only errors reported, the given input options and the quoted output
        // path, and waits so the file is complete before any test uses it.
        Process.Start(new ProcessStartInfo(Files.Ffmpeg, "-v error " + input + " \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
        return path;
    }

    /// <summary>
    /// A 3-second 320×240 test pattern with a 440 Hz tone; -shortest stops at the shorter stream,
    /// and the clip's 25 fps comes from the test source.
    /// </summary>
    private string Clip() { return Make("clip.mp4", "-f lavfi -i testsrc=s=320x240:d=3 -f lavfi -i sine=f=440:d=3 -shortest -pix_fmt yuv420p"); }

    [Fact]
    public void ProbeReadsTheClipAndTurnsRotatedOnes()
    {
        Probe probe = Probe.Read(Clip());
        Assert.Equal(320, probe.Width);
        Assert.Equal(240, probe.Height);
        Assert.Equal(25, probe.Fps);
        Assert.True(probe.Audio);
        Assert.InRange(probe.Duration, 2.9, 3.1);

        // Parsing 00:01:30.50 gives 90.5 s, and the -90 degree rotation swaps 1920x1080 so Width
        // reads 1080. The 120 fps stream is expected as 60, and with no Audio stream line Audio is
        // false.
        probe = Probe.Parse("  Duration: 00:01:30.50, start: 0\n    Stream #0:0: Video: h264, yuv420p, 1920x1080, 120 fps\n      displaymatrix: rotation of -90.00 degrees\n");
        Assert.Equal(90.5, probe.Duration);
        Assert.Equal(1080, probe.Width);
        Assert.Equal(60, probe.Fps);
        Assert.False(probe.Audio);
    }

    [Fact]
    public void VideoPlaysPausesSeeksAndEnds()
    {
        using (var viewer = ViewerTests.Open(Clip()))
        {
            Assert.True(Ui.Until(() => ViewerTests.Info(viewer).Contains("320 × 240   ·   0:03")), ViewerTests.Info(viewer));
            var view = Ui.Get<View>(viewer, "view");
            Func<Playback> playback = () => Ui.Get<Playback>(view, "playback");
            Assert.True(Ui.Until(() => playback().Position > 0.3));
            ViewerTests.Key(viewer, Keys.Space);
            Assert.True(playback().Paused);
            ViewerTests.Key(viewer, Keys.Shift | Keys.Right);
            Assert.True(Ui.Until(() => playback().Start > 2.7));
            Assert.True(playback().Paused);
            ViewerTests.Key(viewer, Keys.Home);
            Assert.True(Ui.Until(() => playback().Start == 0 && playback().Paused));
            ViewerTests.Key(viewer, Keys.K);
            Assert.True(Ui.Until(() => playback().Ended && Ui.Get<Button>(view, "play").Text == "▶", 10000));
            Assert.True(viewer.Visible);
        }
    }

    [Fact]
    public void SoundPlaysThroughTheDeviceAndMuteSilencesIt()
    {
        string wave = Path.Combine(folder, "played.raw");
        // The viewer is expected to copy the samples it plays into this file, so the test can read
        // what reached the device.
        Environment.SetEnvironmentVariable("RANGER_WAVE_FILE", wave);
        try
        {
            using (var viewer = ViewerTests.Open(Make("tone.mp3", "-f lavfi -i sine=f=440:d=3")))
            {
                var view = Ui.Get<View>(viewer, "view");
                Assert.True(Ui.Until(() => ViewerTests.Info(viewer).StartsWith("tone.mp3   ·   0:03")), ViewerTests.Info(viewer));
                Assert.StartsWith("♪", Ui.Get<VideoScreen>(view, "screen").Message);
                // More than 48000 bytes shows playback has run for a while, and any nonzero byte
                // shows it was not silence.
                Assert.True(Ui.Until(() => File.Exists(wave) && new FileInfo(wave).Length > 48000));
                Assert.Contains(File.ReadAllBytes(wave), b => b != 0);
                ViewerTests.Key(viewer, Keys.M);
                // A condition that never holds turns Until into a fixed 700 ms wait, so sound
                // queued before M can drain before the length is taken; every byte written after
                // that point must be zero.
                Ui.Until(() => false, 700);
                long muted = new FileInfo(wave).Length;
                Ui.Until(() => false, 500);
                Assert.True(File.ReadAllBytes(wave).Skip((int)muted).All(b => b == 0));
            }
        }
        finally { Environment.SetEnvironmentVariable("RANGER_WAVE_FILE", null); }
    }

    [Fact]
    public void EnterHandsModelsVideosAndSoundsToTheEditorInTheirModes()
    {
        string model = Path.Combine(folder, "part.obj"), clip = Clip(), tone = Make("tone.mp3", "-f lavfi -i sine=f=440:d=3");
        File.WriteAllText(model, "v 0 0 0\nv 4 0 0\nv 0 2 1\nf 1 2 3\n");
        string log = ViewerTests.Editor(() =>
        {
            foreach (string path in new[] { model, clip, tone })
                using (var viewer = ViewerTests.Open(path))
                {
                    Assert.True(Ui.Until(() => ViewerTests.Info(viewer).Contains(path == model ? "triangle" : "0:03")), ViewerTests.Info(viewer));
                    ViewerTests.Key(viewer, Keys.Return);
                    // The model's frame is saved and its window stays; the player closes.
                    Assert.Equal(path == model, viewer.Visible);
                }
        }, 3);
        // Return on the model saves part_view.png beside it and hands that image to crop, while
        // the clip and the tone go to vedit and aedit as they are.
        Assert.Contains("crop " + Path.Combine(folder, "part_view.png"), log);
        Assert.Contains("vedit " + clip, log);
        Assert.Contains("aedit " + tone, log);
        Assert.True(File.Exists(Path.Combine(folder, "part_view.png")));
    }
}

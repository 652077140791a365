/*
 * Plays a file through two ffmpeg processes, one writing raw BGR frames and one raw 16-bit stereo
 * sound, each drained by its own background thread. The frame thread waits on Now and passes each
 * due frame to the callback. The sound thread feeds the output device, whose play position is Now
 * while sound lasts; a Stopwatch takes over when there is no device or the sound has run out. One
 * lock on the instance guards the device, the clock and the stopped flag against the readers,
 * Pause and Dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;

// Streams a video by letting two processes play it: ffmpeg decodes the video,
// scaled down, as a raw feed of bytes, and draws each frame when its moment has
// come; another ffmpeg decodes the sound, and the sound device's own clock is the
// one that drives everything else, so sound and picture cannot drift apart.
//
// When there is no sound device to play into, everything goes by the
// stopwatch alone.
internal sealed class Playback : IDisposable
{
    /// <summary>
    /// These are written by the reader threads and polled by the owner's UI timer, and volatile
    /// lets each side see the other's latest value.
    /// </summary>
    public volatile bool Paused, Ended, Failed;
    /// <summary>
    /// This is set once the sound decoder's output has been read to its end, so Now can tell a
    /// device that ran dry at the end from one still waiting for more.
    /// </summary>
    private volatile bool fed;

    // Where the clock counts from and where in the video this is. When seeking, both
    // processes are restarted further along: ffmpeg is told to start there itself, and
    // the sound goes with it, so the clock carries the position forward.
    public readonly double Start;
    private volatile bool stopped;

    private Process video, audio;
    private AudioOut sound;
    private readonly Stopwatch clock = new Stopwatch();

    // Where the clock is, in the video, which is not always where it started.
    private double shown;
    public double Position { get { return Math.Max(Start, shown); } }
    private static Process Run(string arguments)
    {
        var info = new ProcessStartInfo(Files.Ffmpeg, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        return Process.Start(info);
    }

    /// <summary>
    /// frame receives the same buffer for every frame, so it must copy whatever it keeps before
    /// returning.
    /// </summary>
    public Playback(string path, Probe probe, Size size, double start, float volume, bool paused, Action<byte[]> frame)
    {
        Start = shown = start;
        Paused = paused;

        // Where to start, handed to ffmpeg itself: it jumps to the nearest earlier point it
        // can decode from and then runs forward to exactly that moment. Putting it after
        // the input would mean decoding the whole film up to it.
        string from = "-ss " + start.ToString("0.###", CultureInfo.InvariantCulture);

        if (size.Width > 0)
        {
            // Pixels, not codec work: decoding still happens at full size, this only saves
            // handling those pixels afterwards, which on a large film is real time.
            string scale = "fps=" + probe.Fps.ToString("0.###", CultureInfo.InvariantCulture)
                         + ",scale=" + size.Width + ":" + size.Height;

            // bgr24 is three bytes per pixel with no padding, which is the frame size ShowFrames
            // reads, and "-" sends it to standard output.
            video = Run("-v error -nostdin -hwaccel auto " + from + " -i \"" + path + "\"" +
                " -an -sn -vf " + scale + " -pix_fmt bgr24 -f rawvideo -");
        }

        if (probe.Audio)
        {
            sound = new AudioOut();
            sound.Volume = volume;
            if (sound.Ready)
            {
                // Stereo 16-bit samples at 48000 Hz come to 192000 bytes a second, so the
                // 9600-byte buffer in FeedSound carries 50 ms.
                audio = Run("-v error -nostdin " + from + " -i \"" + path + "\"" +
                    " -vn -sn -ac 2 -ar " + AudioOut.Rate + " -f s16le -");
                if (paused) sound.Pause(true);
                Background(FeedSound);
            }
            else
            {
                sound.Dispose();
                sound = null;
            }
        }

        if (!paused) clock.Start();

        if (video != null) Background(() => ShowFrames(size.Width * 3 * size.Height, probe.Fps, frame));
        else Background(() => Follow(probe.Duration));
    }

    // With no picture, the sound is followed until the film's duration has passed; with
    // no sound either, there is nothing to play.
    private void Follow(double duration)
    {
        if (sound == null) { Failed = true; return; }
        while (!stopped)
        {
            double now = Now;
            // shown is clamped so the bar stops at the duration. soundEnd only turns non-negative
            // after Now has seen the sound run out; with a 180 s duration the film then ends once
            // now reaches 179.9, or at once if the duration is unknown.
            shown = duration > 0 ? Math.Min(now, duration) : now;
            // Once the sound has run out, the clock counts on by itself, and the film
            // ends when it reaches the duration.
            if (soundEnd >= 0 && (duration <= 0 || now >= duration - 0.1)) { Ended = true; return; }
            Thread.Sleep(30);
        }
    }

    private static void Background(ThreadStart work)
    {
        var thread = new Thread(work) { IsBackground = true };
        thread.Start();
    }

    // Reads exactly as much as asked for, restarting around shorter reads. A plain Read
    // gives back whatever arrived, which mid-stream need not be the whole buffer at all.
    private static int Fill(Stream stream, byte[] buffer)
    {
        // This returns fewer bytes than asked only when the stream ends: asking 9600 might take
        // reads of 4096, 4096 and 1408, and 0 means nothing was left.
        int got = 0, n;
        while (got < buffer.Length && (n = stream.Read(buffer, got, buffer.Length - got)) > 0) got += n;
        return got;
    }

    // The audio decodes faster than it plays, and the device takes only what it is
    // ready for, so feeding blocks and waits rather than overflowing.
    private void FeedSound()
    {
        byte[] buffer = new byte[AudioOut.Chunk];
        // Dispose kills and disposes the process, which ends or breaks this stream; the two caught
        // exceptions just end the thread.
        try
        {
            Stream stream = audio.StandardOutput.BaseStream;
            int got;
            while (!stopped && (got = Fill(stream, buffer)) > 0)
            {
                bool taken = false;
                // When Write returns false the block is offered again every 10 ms. The lock keeps
                // Dispose from freeing the device mid-write, and testing stopped first means a
                // disposed device is never touched.
                while (!taken) { lock (this) { taken = stopped || sound.Write(buffer, got); } if (!taken) Thread.Sleep(10); }
            }
            fed = true;
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
    // Where the sound is when it still has some, remembered: once it runs out, the
    // clock counts on from there, so the film ends when the sound does.
    private double soundEnd = -1;

    /// <summary>
    /// There are three regimes. With no device, or once stopped, Now is the stopwatch alone. While
    /// sound plays, it is Start plus the device's position. After the sound drains, it is Start
    /// plus the latched position plus stopwatch time since.
    /// </summary>
    private double Now
    {
        get
        {
            lock (this)
            {
                if (sound == null || stopped) return Start + clock.Elapsed.TotalSeconds;
                if (soundEnd < 0)
                {
                    // The device's own count, which only moves as it actually plays, is
                    // what keeps the picture from running ahead of the sound it belongs to.
                    double played = sound.Position;
                    // Not while the decoder is still catching up on restarting from somewhere
                    // else: the device would drain its old buffer, and the film would end.
                    if (!fed || !sound.Drained) return Start + played;
                    // Suppose Start is 60 and the device drained at 30 s played; 2 s later Now is
                    // 92. The stopwatch is restarted, or only zeroed while paused, so it counts
                    // from the drain.
                    soundEnd = played;
                    if (Paused) clock.Reset(); else clock.Restart();
                }
                return Start + soundEnd + clock.Elapsed.TotalSeconds;
            }
        }
    }

    // The frames, read straight through, but shown only as time passes, so the picture
    // never runs ahead of the clock.
    private void ShowFrames(int bytes, double fps, Action<byte[]> frame)
    {
        byte[] buffer = new byte[bytes];
        try
        {
            Stream stream = video.StandardOutput.BaseStream;
            int index = 0;
            while (!stopped)
            {
                int got = Fill(stream, buffer);
                // A short read is the end of the stream, and if not even the first frame arrived,
                // the decode counts as failed.
                if (got < bytes) { if (index == 0) Failed = true; break; }

                // Start 10, Fps 25 and index 50 give due 12.0. While paused, frame 0 still passes
                // so a paused seek shows its picture, and later frames wait.
                double due = Start + index / fps;
                while (!stopped && (Paused ? index > 0 : due > Now)) Thread.Sleep(4);
                if (stopped) return;

                // A frame that has drifted too far behind — the source itself running
                // faster than its own frame rate, say — is dropped rather than chased.
                if (index == 0 || Now - due < 0.15) frame(buffer);
                shown = due;
                index++;
            }
            Ended = true;
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    public void Pause(bool pause)
    {
        lock (this)
        {
            Paused = pause;
            if (sound != null) sound.Pause(pause);
            if (pause) clock.Stop(); else clock.Start();
        }
    }

    public float Volume { set { if (sound != null) sound.Volume = value; } }

    public void Dispose()
    {
        // stopped and the device change together under the lock, so FeedSound and Now see either
        // both or neither.
        lock (this) { stopped = true; if (sound != null) { sound.Dispose(); sound = null; } }
        foreach (var process in new[] { video, audio })
        {
            if (process == null) continue;
            try { if (!process.HasExited) process.Kill(); }
            catch (Exception) { }
            process.Dispose();
        }
    }
}

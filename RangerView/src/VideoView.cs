/*
 * Probe runs ffmpeg on a file and pulls the duration, frame size, frame rate, rotation and the
 * presence of audio out of its text report. AudioOut plays 48 kHz 16-bit stereo PCM through WinMM
 * using six fixed buffers that are polled rather than signalled. Write fills a free buffer, and
 * Position and Drained report progress in bytes played.
 *
 * A viewer pane that probes a file on the thread pool, then builds a Playback sized to the monitor
 * and driven by a 50 ms UI timer. The timer applies pending seeks, moves the seek bar and time
 * label, and notices failure and end. The bars, buttons, mouse and keys only set state that Tick
 * or the current Playback acts on. Each seek disposes the old Playback and starts a new one at the
 * target time, keeping its pause state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

class Probe {
	public double Duration, Fps = 30;
	public int Width, Height;
	public bool Audio;

	public static Probe Read(string path) {
		ProcessStartInfo si = new ProcessStartInfo(Files.Ffmpeg, "-hide_banner -i \"" + path + "\"");
		si.UseShellExecute = false; si.CreateNoWindow = true; si.RedirectStandardError = true;
		string text;
		// With only an input given, ffmpeg prints its stream report on standard error, so that
		// stream is read to the end before waiting for exit.
		using (Process p = Process.Start(si)) { text = p.StandardError.ReadToEnd(); p.WaitForExit(); }
		return Parse(text);
	}

	public static Probe Parse(string text) {
		System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
		Probe result = new Probe();
		result.Audio = Regex.IsMatch(text, @"Stream #.*: Audio:");
		Match m = Regex.Match(text, @"Duration: (\d+):(\d+):(\d+\.?\d*)");
		// For example, Duration: 00:01:30.50 gives 0 + 60 + 30.5 = 90.5 seconds; without a match
		// Duration stays 0.
		if (m.Success) result.Duration = int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 +
			double.Parse(m.Groups[3].Value, inv);
		m = Regex.Match(text, @"Stream #.*: Video:.*?, (\d{2,5})x(\d{2,5})[^\r\n]*");
		if (!m.Success) return result;
		result.Width = int.Parse(m.Groups[1].Value);
		result.Height = int.Parse(m.Groups[2].Value);
		Match frame = Regex.Match(m.Value, @"([\d.]+) fps");
		// Read only from the video stream's line and clamped to 1–60; the default of 30 stays when
		// no rate is given.
		if (frame.Success) result.Fps = Math.Max(1, Math.Min(60, double.Parse(frame.Groups[1].Value, inv)));
		Match turn = Regex.Match(text, @"rotation of (-?[\d.]+) degrees");
		// A rotation near ±90 degrees swaps width and height so they describe the picture as
		// shown.
		if (turn.Success) { double angle = Math.Abs(double.Parse(turn.Groups[1].Value, inv)); if (Math.Abs(angle - 90) < 1) { int t = result.Width; result.Width = result.Height; result.Height = t; } }
		return result;
	}
}

class AudioOut : IDisposable {
	[DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr device, int id, ref Format format, IntPtr callback, IntPtr instance, int flags);
	[DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr device, IntPtr header, int size);
	[DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr device, IntPtr header, int size);
	[DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr device, IntPtr header, int size);
	[DllImport("winmm.dll")] static extern int waveOutPause(IntPtr device);
	[DllImport("winmm.dll")] static extern int waveOutRestart(IntPtr device);
	[DllImport("winmm.dll")] static extern int waveOutReset(IntPtr device);
	[DllImport("winmm.dll")] static extern int waveOutClose(IntPtr device);
	[DllImport("winmm.dll")] static extern int waveOutGetPosition(IntPtr device, ref Time time, int size);

	struct Format { public short tag, channels; public int rate, bytesPerSecond; public short align, bits, extra; }
	struct Header { public IntPtr data; public int length, recorded; public IntPtr user; public int flags, loops; public IntPtr next, reserved; }
	struct Time { public int type; public uint value, pad; }

	/// <summary>
	/// At 4 bytes per stereo frame, 48000 Hz is 192000 bytes per second, so one 9600-byte chunk
	/// holds 50 ms and the six buffers hold 300 ms.
	/// </summary>
	public const int Rate = 48000, Chunk = 9600;
	const int Count = 6;
	static readonly int Size = Marshal.SizeOf(typeof(Header));
	static readonly int Flags = (int)Marshal.OffsetOf(typeof(Header), "flags");

	IntPtr device;
	readonly IntPtr[] headers = new IntPtr[Count];
	readonly IntPtr[] buffers = new IntPtr[Count];
	long written;
	public volatile float Volume = 1;

	public AudioOut() {
		Format format = new Format();
		format.tag = 1; format.channels = 2; format.rate = Rate; format.bytesPerSecond = Rate * 4; format.align = 4; format.bits = 16;
		// No callback is given, so progress is seen only by polling the header flags; on failure
		// device stays zero, Ready is false and no buffers are allocated.
		if (waveOutOpen(out device, -1, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0) { device = IntPtr.Zero; return; }
		for (int i = 0; i < Count; i++) {
			buffers[i] = Marshal.AllocHGlobal(Chunk);
			headers[i] = Marshal.AllocHGlobal(Size);
			Header h = new Header(); h.data = buffers[i]; h.length = Chunk;
			Marshal.StructureToPtr(h, headers[i], false);
			waveOutPrepareHeader(device, headers[i], Size);
			// Bit 0x1 marks a header as free for Write; setting it here makes all six available at
			// the start.
			Marshal.WriteInt32(headers[i], Flags, Marshal.ReadInt32(headers[i], Flags) | 0x1);
		}
	}

	public bool Ready { get { return device != IntPtr.Zero; } }

	public bool Write(byte[] data, int length) {
		for (int i = 0; i < Count; i++) {
			if ((Marshal.ReadInt32(headers[i], Flags) & 0x1) == 0) continue;
			float gain = Volume;
			for (int n = 0; n + 1 < length; n += 2) {
				// Little-endian 16-bit samples are scaled in place in the caller's array; for
				// example, bytes 00 40 (16384) at Volume 0.5 become 00 20 (8192).
				short sample = (short)((short)(data[n] | (data[n + 1] << 8)) * gain);
				data[n] = (byte)sample; data[n + 1] = (byte)(sample >> 8);
			}
			Marshal.Copy(data, 0, buffers[i], length);
			written += length;
			// The length field follows the data pointer, hence offset IntPtr.Size; clearing bit
			// 0x1 keeps Write from reusing this buffer until that bit is set again.
			Marshal.WriteInt32(headers[i], IntPtr.Size, length);
			Marshal.WriteInt32(headers[i], Flags, Marshal.ReadInt32(headers[i], Flags) & ~0x1);
			waveOutWrite(device, headers[i], Size);
			return true;
		}
		return false;
	}

	public double Position {
		get {
			Time t = new Time(); t.type = 4;
			waveOutGetPosition(device, ref t, Marshal.SizeOf(typeof(Time)));
			// The count is divided by bytes per second, so it is treated as bytes played; 96000
			// gives 0.5 s.
			return t.value / (double)(Rate * 4);
		}
	}

	/// <summary>
	/// True once playback is within one 4-byte frame of everything written.
	/// </summary>
	public bool Drained { get { return Position * Rate * 4 >= written - 4; } }

	public void Pause(bool pause) {
		if (pause) waveOutPause(device); else waveOutRestart(device);
	}

	public void Dispose() {
		if (device == IntPtr.Zero) return;
		waveOutReset(device);
		for (int i = 0; i < Count; i++) {
			waveOutUnprepareHeader(device, headers[i], Size);
			Marshal.FreeHGlobal(headers[i]);
			Marshal.FreeHGlobal(buffers[i]);
		}
		waveOutClose(device);
		device = IntPtr.Zero;
	}
}

// Video and sound files: streamed rather than unpacked, so nothing is ever decoded
// whole, and the only work up front is reading how long the thing is meant to last.
internal sealed class VideoView : View
{
    private Playback playback;
    private Probe probe;
    private Size size;
    private string path;
    /// <summary>
    /// Mute is kept apart from volume so that unmuting restores the level.
    /// </summary>
    private bool muted;
    /// <summary>
    /// Every Open bumps this count, and a probe result whose number no longer matches came from a
    /// file since replaced, so it is dropped.
    /// </summary>
    private int request;
    /// <summary>
    /// This is the TickCount of the last seek restart, used to space restarts at least 150 ms
    /// apart; it starts in the past, so the first seek runs whatever the uptime.
    /// </summary>
    private int seekAt = Environment.TickCount - 1000;
    private double? wanted;   // a move waiting to be made, worked out from where the bar was

    public override string Hint { get { return Localization.Localize("Space — play/pause · ← → 5 s · ↑ ↓ volume · M — mute · Enter — edit",
        "Espaço — reproduzir/pausar · ← → 5 s · ↑ ↓ volume · M — mudo · Enter — editar",
        "Пробел — пуск/пауза · ← → 5 с · ↑ ↓ громкость · M — без звука · Enter — редактировать"); } }

    private readonly VideoScreen screen = new VideoScreen();
    private readonly Panel controls = new Panel();
    private readonly Button play = new Button(), mute = new Button();
    private readonly Bar seek = new Bar(), loud = new Bar();
    private readonly Label time = new Label();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private float volume = 1;

    public VideoView()
    {
        // Pixel sizes below scale by this factor: at 144 DPI it is 1.5, so the bar is 72 px tall.
        float scale; using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;

        screen.Dock = DockStyle.Fill;
        screen.MouseClick += (s, e) => { Focus(); if (e.Button == MouseButtons.Left) Toggle(); else if (e.Button == MouseButtons.Right && path != null) Host.Popup(screen, e.Location, IsSound
                ? new object[] { Localization.Localize("Edit and normalize", "Editar e normalizar", "Редактировать и выровнять громкость") + "\tEnter", (Action)Edit }
                : new object[] { Localization.Localize("Edit in the video editor", "Editar no editor de vídeo", "Редактировать во внутреннем редакторе") + "\tEnter", (Action)Edit }); };

        // Left to right: play, seek, time, loudness, mute.
        controls.Dock = DockStyle.Bottom;
        controls.Height = (int)(48 * scale);
        controls.BackColor = Color.FromArgb(28, 28, 28);
        controls.Padding = new Padding((int)(8 * scale));

        Setup(play, "▶", (int)(56 * scale), Toggle); play.Dock = DockStyle.Left;
        Setup(mute, "🔊", (int)(48 * scale), ToggleMute); mute.Dock = DockStyle.Right;

        time.Dock = DockStyle.Right; time.Width = (int)(130 * scale); time.TextAlign = ContentAlignment.MiddleCenter;
        loud.Dock = DockStyle.Right; loud.Width = (int)(120 * scale); loud.Value = 1;
        // Moving the volume bar also unmutes.
        loud.Moved = v => { volume = (float)v; muted = false; ApplyVolume(); };

        seek.Dock = DockStyle.Fill;
        // This only records the target, and Tick makes the move.
        seek.Moved = v => { if (probe != null) wanted = v * probe.Duration; };

        // seek is added first, so WinForms docks it last and it fills what the side-docked
        // controls leave; screen goes in before controls for the same reason.
        controls.Controls.Add(seek);
        controls.Controls.Add(play);
        controls.Controls.Add(time);
        controls.Controls.Add(loud);
        controls.Controls.Add(mute);

        Controls.Add(screen);
        Controls.Add(controls);

        // The clock needs no thread of its own: it only counts, and a tick every 50 ms
        // is quicker than any seek this is used for.
        timer.Interval = 50;
        timer.Tick += (s, e) => Tick();
        timer.Start();
    }

    private void Setup(Button button, string text, int width, Action click)
    {
        button.Text = text; button.Width = width;
        button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.TabStop = false;
        // Focus returns to the view so keys keep reaching Command after a click.
        button.Click += (s, e) => { click(); Focus(); };
    }

    public override void Open(string file)
    {
        int mine = Interlocked.Increment(ref request);
        Stop();
        path = file; probe = null; wanted = null;
        screen.Message = Localization.Localize("Loading…", "Carregando…", "Загрузка…");
        screen.Invalidate();

        // Where there is room, but never bigger than the source: scaling up would
        // cost work to show nothing new.
        Rectangle monitor = Screen.FromControl(this).Bounds;

        // Reading the header is all it takes to know when the film ends, and that is
        // the part worth having before the first frame.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Probe found = null; string error = null;
            try { found = Probe.Read(file); }
            catch (Exception e) { error = e.Message; }
            try
            {
                // This marshals back to the UI thread. BeginInvoke throws
                // InvalidOperationException once the view's handle is gone, and the result is then
                // dropped.
                BeginInvoke(new Action(() =>
                {
                    if (mine != request) return;
                    bool audio = Files.KindOf(file) == Kind.Audio;
                    // An audio file needs a sound track and a video file needs a picture;
                    // otherwise the probe's error, if any, is shown.
                    if (found == null || (audio ? !found.Audio : found.Width == 0)) { Fail(error); return; }
                    probe = found;
                    if (audio)
                    {
                        // No picture at all: the control bar is the whole thing, and says why,
                        // because a plain dark box with nothing in it otherwise looks broken.
                        size = Size.Empty; screen.Reset(0, 0);
                        screen.Message = "♪\n\n" + Path.GetFileName(file); screen.Invalidate();
                        Host.Say(Clock(probe.Duration));
                        Begin(0, false);
                        return;
                    }
                    double scale = Math.Min(1, Math.Min(monitor.Width / (double)probe.Width, monitor.Height / (double)probe.Height));
                    // The picture is fitted inside the monitor without upscaling, with width
                    // rounded down to a multiple of 4 and height to even. 3840×2160 on a 1920×1080
                    // monitor gives scale 0.5 and 1920×1080, and 720×405 gives 720×404.
                    size = new Size(Math.Max(4, (int)(probe.Width * scale) / 4 * 4), Math.Max(2, (int)(probe.Height * scale) / 2 * 2));
                    screen.Reset(size.Width, size.Height); screen.Message = null;
                    Host.Say(probe.Width + " × " + probe.Height + "   ·   " + Clock(probe.Duration));
                    Begin(0, false);
                }));
            }
            catch (InvalidOperationException) { }
        });
    }

    private void Fail(string detail)
    {
        screen.Message = Localization.Localize("Could not play this video.", "Não foi possível reproduzir este vídeo.", "Не удалось воспроизвести это видео.") +
                         (detail == null ? "" : "\n" + detail);
        screen.Invalidate();
    }

    // Starts playing at some point in the film, rather than only ever at the start, so
    // the bar can jump around inside it and the volume can be changed while it runs.
    private void Begin(double at, bool paused)
    {
        // The old Playback is disposed first, so its processes are ended before the new ones
        // start.
        if (playback != null) playback.Dispose();
        playback = new Playback(path, probe, size, at, muted ? 0 : volume, paused, screen.Take);
        play.Text = paused ? "▶" : "❚❚";
    }

    private void Tick()
    {
        if (probe == null || playback == null) return;

        // A drag of the bar is not waited for to finish: ffmpeg is restarted where it now is,
        // but not more than a few times a second, which keeps it steady on its own and
        // avoids starting a new decode for every pixel dragged.
        if (wanted != null && Environment.TickCount - seekAt > 150)
        {
            seekAt = Environment.TickCount;
            // The target is clamped just short of the end, so on a 600 s film a target of 700
            // becomes 599.8.
            double t = Math.Max(0, Math.Min(wanted.Value, probe.Duration - 0.2));
            wanted = null;
            // The current pause state is kept, so a paused film shows the new frame but stays
            // paused.
            Begin(t, playback.Paused);
        }

        // Reported before the clock is used for anything, because before that there is
        // nothing to show anyway. A seek in progress is already decoding again, so that
        // is not a failure.
        if (playback.Failed && playback.Start == 0) { Fail(null); Stop(); return; }

        // The bar follows the decoder's own count of how far it has got, not an estimate
        // of it: that is what the picture is really showing, and any drift is shown right away.
        double now = wanted ?? playback.Position;
        // While a seek waits, the bar and label show its target rather than the old position. A
        // bar being dragged is left alone, and an unknown duration keeps the bar at 0.
        if (!seek.Dragging) seek.Value = probe.Duration > 0 ? now / probe.Duration : 0;

        time.Text = Clock(now) + " / " + Clock(probe.Duration);
        if (playback.Ended) play.Text = "▶";
    }

    private static string Clock(double seconds)
    {
        TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // 3725 s shows as 1:02:05 and 65 s as 1:05, while negative times show as 0:00.
        return (span.TotalHours >= 1 ? (int)span.TotalHours + ":" + span.Minutes.ToString("00") : span.Minutes + "") + ":" + span.Seconds.ToString("00");
    }

    private void Toggle()
    {
        if (probe == null || playback == null) return;
        if (playback.Ended) { Begin(0, false); return; }   // A film already over starts again.
        playback.Pause(!playback.Paused);
        play.Text = playback.Paused ? "▶" : "❚❚";
    }

    // Five seconds, or half a minute, or back to the start.
    private void Jump(double seconds)
    {
        // This adds to a move still waiting, so two quick presses of → from 40 s aim at 50 s.
        if (probe != null && playback != null) wanted = Math.Max(0, (wanted ?? playback.Position) + seconds);
    }

    private void ApplyVolume()
    {
        if (playback != null) playback.Volume = muted ? 0 : volume;
        mute.Text = muted || volume == 0 ? "🔇" : "🔊";
    }

    private void ToggleMute() { muted = !muted; ApplyVolume(); }

    public override bool Command(Keys key)
    {
        // Handled keys return true and any other key returns false, leaving it to the caller. ↑
        // and ↓ step the volume by 0.1 within 0–1 and unmute.
        if (key == Keys.Space || key == Keys.K) Toggle();
        else if (key == Keys.Left) Jump(-5);
        else if (key == Keys.Right) Jump(5);
        else if (key == (Keys.Shift | Keys.Left)) Jump(-30);
        else if (key == (Keys.Shift | Keys.Right)) Jump(30);
        else if (key == Keys.Home) Jump(-1e9);
        else if (key == Keys.Up || key == Keys.Down) { volume = Math.Max(0f, Math.Min(1f, volume + (key == Keys.Up ? 0.1f : -0.1f))); muted = false; loud.Value = volume; ApplyVolume(); }
        else if (key == Keys.M) ToggleMute();
        else if (key == Keys.Return && path != null) Edit();
        else return false;
        return true;
    }

    private bool IsSound { get { return Files.KindOf(path) == Kind.Audio; } }

    // Sound and video each go to an editor of their own.
    private void Edit() { Stop(); Host.Edit(IsSound ? "aedit" : "vedit", path, true); }

    /// <summary>
    /// This does nothing when no Playback is running.
    /// </summary>
    private void Stop() { if (playback != null) playback.Dispose(); playback = null; }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed first so Tick stops firing.
        if (disposing) { timer.Dispose(); Stop(); }
        base.Dispose(disposing);
    }
}

/*
 * Probe runs ffmpeg on a file and pulls the duration, frame size, frame rate, rotation and the
 * presence of audio out of its text report. AudioOut plays 48 kHz 16-bit stereo PCM through WinMM
 * using six fixed buffers that are polled rather than signalled. Write fills a free buffer, and
 * Position and Drained report progress in bytes played.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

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

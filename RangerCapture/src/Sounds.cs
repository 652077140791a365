/*
 * The four sounds of Ranger Capture: one short WAV per cue beside the program, read once and kept
 * pinned, since PlaySound with SND_ASYNC plays from the memory while the caller goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

internal enum Cue { Russian, English, Portuguese, Shot }

internal static class Sounds {
	private static readonly Dictionary<Cue, IntPtr> sounds = new Dictionary<Cue, IntPtr>();

	public static void Prepare() {
		if (sounds.Count > 0) return;
		foreach (Cue cue in Enum.GetValues(typeof(Cue))) {
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cue.ToString().ToLowerInvariant() + ".wav");
			if (File.Exists(file)) sounds[cue] = GCHandle.Alloc(File.ReadAllBytes(file), GCHandleType.Pinned).AddrOfPinnedObject();
		}
	}

	public static void Play(Cue cue) {
		IntPtr sound;
		if (sounds.TryGetValue(cue, out sound)) Native.PlaySound(sound, IntPtr.Zero, Native.SND_MEMORY | Native.SND_ASYNC | Native.SND_NODEFAULT);
	}
}

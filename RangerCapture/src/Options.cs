/*
 * The settings of Ranger Capture, kept under the current user's Software\RangerConverter key that
 * Localization and Setup use too. A missing value gives the default.
 */
using System;
using System.IO;
using Microsoft.Win32;

internal static class Options {
	private const string Key = @"Software\RangerConverter";

	/// <summary>Print Screen takes the screenshot instead of Windows.</summary>
	public static bool Intercept { get { return Get("Intercept", true); } set { Set("Intercept", value); } }
	public static bool ShotSound { get { return Get("ShotSound", true); } set { Set("ShotSound", value); } }
	public static bool LayoutSounds { get { return Get("LayoutSounds", false); } set { Set("LayoutSounds", value); } }
	public static bool AutoSwitch { get { return Get("AutoSwitch", false); } set { Set("AutoSwitch", value); } }

	/// <summary>Where the screenshots go; by default a folder under the user's Pictures.</summary>
	public static string Folder {
		get {
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) {
				string folder = key == null ? null : key.GetValue("Folder") as string;
				return string.IsNullOrEmpty(folder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Ranger Capture") : folder;
			}
		}
		set { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("Folder", value); }
	}

	private static bool Get(string name, bool fallback) {
		using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) {
			object value = key == null ? null : key.GetValue(name);
			return value is int ? (int)value != 0 : fallback;
		}
	}

	private static void Set(string name, bool value) {
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
	}
}

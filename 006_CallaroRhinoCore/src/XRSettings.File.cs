namespace Callaro.RhinoCore
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;

	/// <summary>
	/// The settings file that the XRSettings command opens, reloads and resets: every setting that
	/// has a public property here, as JSON in the working folder, written and read through Settings.
	/// </summary>
	static partial class XRSettings
	{
		class SettingsFile : Settings
		{
			public Dictionary<string, object> Values = new Dictionary<string, object>();
		}

		public static string SettingsFilePath => Path.Combine(WorkingFolder, "settings.json");

		/// <summary>
		/// The public properties backed by a stored key; WorkingFolder and HasPluginUpdated have none.
		/// </summary>
		static IEnumerable<PropertyInfo> FileSettings => typeof(XRSettings).GetProperties(BindingFlags.Public | BindingFlags.Static)
			.Where(p => PersistentSettings.Keys.Contains(p.Name));

		/// <summary>
		/// Writes the current values to the file and opens it.
		/// </summary>
		public static void OpenFile()
		{
			WriteFile();
			Settings.OpenFile<SettingsFile>(SettingsFilePath);
		}

		/// <summary>
		/// Reads the values in the file back into the settings; a missing or unreadable file, or a
		/// setting left out of it, changes nothing.
		/// </summary>
		public static void Load()
		{
			if (!Settings.TryLoad<SettingsFile>(SettingsFilePath, out var file))
				return;

			foreach (var setting in FileSettings)
			{
				if (file.Values.TryGetValue(setting.Name, out var value))
					Set(setting, value);
			}
		}

		/// <summary>
		/// Restores every setting to its default and writes the defaults to the file.
		/// </summary>
		public static void Reset()
		{
			foreach (var setting in FileSettings)
			{
				if (setting.PropertyType == typeof(bool) && PersistentSettings.TryGetDefault(setting.Name, out bool b)) Set(setting, b);
				else if (setting.PropertyType == typeof(double) && PersistentSettings.TryGetDefault(setting.Name, out double d)) Set(setting, d);
				else if (PersistentSettings.TryGetDefault(setting.Name, out string s)) Set(setting, s);
			}

			WriteFile();
		}

		static void WriteFile()
		{
			Settings.Save(new SettingsFile { Values = FileSettings.ToDictionary(p => p.Name, p => p.GetValue(null)) }, SettingsFilePath);
		}

		static void Set(PropertyInfo setting, object value)
		{
			if (setting.PropertyType == typeof(bool))
				PersistentSettings.SetBool(setting.Name, Convert.ToBoolean(value));
			else if (setting.PropertyType == typeof(double))
				PersistentSettings.SetDouble(setting.Name, Convert.ToDouble(value));
			else
				PersistentSettings.SetString(setting.Name, Convert.ToString(value));
		}
	}
}

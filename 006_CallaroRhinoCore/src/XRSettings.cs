/*
 * Seeds and reads the plugin's persisted settings through Rhino's PersistentSettings, which is
 * looked up by plugin id on first use. The static constructor runs once before any member is used
 * and registers a default for every key the properties read, writing the value only when the key
 * is missing so stored values survive. Each public property reads its key on every access instead
 * of caching it. HasPluginUpdated compares the assembly version with the stored UpdateVersion and
 * caches a true result.
 */
namespace Callaro.RhinoCore
{
	using Microsoft.Extensions.Logging;
	using Rhino;
	using System;
	using System.IO;

	[Serializable]
	internal static partial class XRSettings
	{
		static ILogger? m_log;
		/// <summary>
		/// Built on first access of Log, so no logger exists until something logs.
		/// </summary>
		static ILogger Log => m_log ??= LogFactory.CreateLogger("XRSettings");

		static readonly Guid PLUGIN_ID = Guid.Parse("468A328B-20D9-494B-B9E1-CBE9F827D3A2");

		static PersistentSettings? m_persistentSettings;
		/// <summary>
		/// Resolved lazily; the static constructor's SetDefault calls are the first to trigger it.
		/// </summary>
		static PersistentSettings PersistentSettings => m_persistentSettings ??= PersistentSettings.FromPlugInId(PLUGIN_ID);

		/// <summary>
		/// SpecialFolderOption.Create creates the ApplicationData folder if needed, but the
		/// Callaro, XR and Rhino subfolders are only combined into the path, not created.
		/// </summary>
		public static string WorkingFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Callaro", "XR", "Rhino");
		
		static XRSettings()
		{
			SetDefault("SignalingAddress", "wss://signaling.xrhost.example/signal");
			SetDefault("PublishingAddress", "https://app.xrhost.example/publish");
			SetDefault("UpdateAddress", "https://app.xrhost.example/api/downloads/rhino");
			SetDefault("LogReportAddress", "https://app.xrhost.example/api/logs");
			SetDefault("ThumbnailAddress", "https://app.xrhost.example/api/sessions/thumbnail");
			SetDefault("LinkAddress", "https://app.xrhost.example/api/links/create");
			SetDefault("QRMarkersAddress", "https://app.xrhost.example/markers");
			SetDefault("PackageFeedAddress", "https://yak.rhino3d.com");
			SetDefault("RoomIdOverride", "");
			SetDefault("UsePersistentRoomId", false);
			SetDefault("LocalSessionDiscovery", true);
			SetDefault("UpdateTrack", "stable");

			SetDefault("IncludeNormals", false);
			SetDefault("IncludeTextureCoordinates", true);
			SetDefault("PositionTolerance", 0.001);
			SetDefault("TextureCoordinateTolerance", 0.004);
			SetDefault("PublishHiddenObjects", false);

			SetDefault("TapDuration", 0.5);
			SetDefault("HoldDuration", 1.0);
			SetDefault("HoldThreshold", 0.1);

			SetDefault("UpdateVersion", "0.0.0.0");
			PersistentSettings.HideSettingFromUserInterface("UpdateVersion");
		}

		static bool hasPluginUpdated = false;
		/// <summary>
		/// Once true, the short-circuit skips the check; while false, every access reruns
		/// CheckAndCacheVersion, which also sets the field itself.
		/// </summary>
		public static bool HasPluginUpdated => hasPluginUpdated || (hasPluginUpdated = CheckAndCacheVersion());
		static bool CheckAndCacheVersion()
		{
			var current = typeof(XRSettings).Assembly.GetName().Version.ToString();

			if(PersistentSettings.TryGetString("UpdateVersion", out var installed))
			{
				// Plain string inequality, so a downgrade also counts as an update; saving the
				// current version makes later sessions report no update.
				if(installed != current)
				{
					Log.LogDebug($"Plugin update detected! Updated from {installed} to {current}");
					hasPluginUpdated = true;
					PersistentSettings.SetString("UpdateVersion", current);
				}
			}
			else
			{
				// No stored version at all, so the current one is saved and the call counts as a
				// first install.
				PersistentSettings.SetString("UpdateVersion", current);
				hasPluginUpdated = true; // first install
			}

			return hasPluginUpdated;
		}

		/// <summary>
		/// Registers the default and writes the value only when the key did not exist before, so a
		/// value already stored is kept.
		/// </summary>
		static void SetDefault(string key, bool value)
		{
			// Presence is captured before SetDefault so the check reflects the stored state ahead
			// of this call.
			var isNew = !PersistentSettings.Keys.Contains(key);

			PersistentSettings.SetDefault(key, value);

			if(isNew)
				PersistentSettings.SetBool(key, value);
		}

		/// <summary>
		/// Same pattern as the bool overload, for string values.
		/// </summary>
		static void SetDefault(string key, string value)
		{
			var isNew = !PersistentSettings.Keys.Contains(key);

			PersistentSettings.SetDefault(key, value);

			if(isNew)
				PersistentSettings.SetString(key, value);
		}

		/// <summary>
		/// Same pattern as the bool overload, for double values.
		/// </summary>
		static void SetDefault(string key, double value)
		{
			var isNew = !PersistentSettings.Keys.Contains(key);

			PersistentSettings.SetDefault(key, value);

			if(isNew)
				PersistentSettings.SetDouble(key, value);
		}


		// ROOM
		public static string SignalingAddress => PersistentSettings.GetString("SignalingAddress");
		/// <summary>
		/// Like every property below, this reads its key fresh on each access, so a changed setting
		/// is seen on the next read.
		/// </summary>
		public static string PublishingAddress => PersistentSettings.GetString("PublishingAddress");
		public static string UpdateAddress => PersistentSettings.GetString("UpdateAddress");
		public static string LogReportAddress => PersistentSettings.GetString("LogReportAddress");
		public static string ThumbnailAddress => PersistentSettings.GetString("ThumbnailAddress");
		public static string LinkAddress => PersistentSettings.GetString("LinkAddress");
		public static string QRMarkersAddress => PersistentSettings.GetString("QRMarkersAddress");
		public static string PackageFeedAddress => PersistentSettings.GetString("PackageFeedAddress");

		public static string RoomIdOverride => PersistentSettings.GetString("RoomIdOverride");
		public static bool UsePersistentRoomId => PersistentSettings.GetBool("UsePersistentRoomId");
		public static bool LocalSessionDiscovery => PersistentSettings.GetBool("LocalSessionDiscovery");
		public static string UpdateTrack => PersistentSettings.GetString("UpdateTrack");

		// XR
		public static bool IncludeNormals => PersistentSettings.GetBool("IncludeNormals");
		public static bool IncludeTextureCoordinates => PersistentSettings.GetBool("IncludeTextureCoordinates");
		/// <summary>
		/// Tolerances are read as doubles, defaulting to 0.001 for positions and 0.004 for texture
		/// coordinates.
		/// </summary>
		public static double PositionTolerance => PersistentSettings.GetDouble("PositionTolerance");
		public static double TextureCoordinateTolerance => PersistentSettings.GetDouble("TextureCoordinateTolerance");
		public static bool PublishHiddenObjects => PersistentSettings.GetBool("PublishHiddenObjects");

		/// <summary>
		/// Defaults are 0.5 for TapDuration, 1.0 for HoldDuration and 0.1 for HoldThreshold unless
		/// a stored value exists.
		/// </summary>
		public static double TapDuration => PersistentSettings.GetDouble("TapDuration");
		public static double HoldDuration => PersistentSettings.GetDouble("HoldDuration");
		public static double HoldThreshold => PersistentSettings.GetDouble("HoldThreshold");
	}
}

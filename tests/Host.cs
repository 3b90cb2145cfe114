using System;
using System.IO;
using BepInEx;
using UnityEngine;
using ValheimPinSize;
using Xunit;

// The plug-in and its Harmony patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimPinSize.Tests
{
	// Loads the plug-in once for the whole run, as BepInEx does, into a fresh config folder whose
	// config file already holds a MinimapPinSize out of range.
	internal static class Host
	{
		public static readonly string ConfigPath = Directory.CreateTempSubdirectory("ValheimPinSize").FullName;
		public static readonly string ConfigFile = Path.Combine(ConfigPath, "garlano.ValheimPinSize.cfg");
		public static readonly string LocalizationCopy = Path.Combine(ConfigPath, "ValheimPinSize", "Localization", "English.yaml");
		public static readonly string LoadLog;
		public static readonly string LoadedConfig;
		public static readonly string LoadedLocalization;

		static Host()
		{
			Paths.ConfigPath = ConfigPath;
			File.WriteAllText(ConfigFile, "[General]\nMinimapPinSize = 500\n");
			var console = Console.Out;
			var log = new StringWriter();
			Console.SetOut(log);
			new GameObject("BepInEx_Manager").AddComponent<Plugin>();
			Console.SetOut(console);
			LoadLog = log.ToString();
			LoadedConfig = File.ReadAllText(ConfigFile);
			LoadedLocalization = File.ReadAllText(LocalizationCopy);
		}
	}

	public abstract class PluginTest
	{
		// Every test starts from the default settings.
		protected PluginTest()
		{
			Assert.NotNull(Host.LoadLog);
			Plugin.MinimapPinSize.Value = 32f;
			Plugin.BigMapPinSize.Value = 48f;
			Plugin.EnableZoomScaling.Value = true;
		}

		protected static Settings OpenSettings()
		{
			var settings = Settings.Create();
			settings.Open();
			return settings;
		}

		protected static TabHandler.Tab PinSizeTab(Settings settings)
		{
			return settings.GetComponentInChildren<TabHandler>().m_tabs[1];
		}

		protected static Transform Row(Settings settings, string name)
		{
			return PinSizeTab(settings).m_page.Find("Rows").Find(name);
		}

		protected static void Click(Transform parent, string button)
		{
			parent.Find(button).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		}
	}
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimPinSize.Tests
{
	public class LoadTests : PluginTest
	{
		[Fact]
		public void Load_BindsSettingsWithinRange_PatchesTheGame_AndLogs()
		{
			Assert.Contains("MinimapPinSize = 128", Host.LoadedConfig);
			Assert.Contains("BigMapPinSize = 48", Host.LoadedConfig);
			Assert.Contains("EnableZoomScaling = true", Host.LoadedConfig);
			Assert.Contains("ZoomScalingThreshold = 0.3", Host.LoadedConfig);
			Assert.Contains("ZoomScalingMinSize = 0.3", Host.LoadedConfig);
			foreach (var (type, method) in new[] { (typeof(Minimap), "UpdatePins"), (typeof(Settings), "InitializeTabs") })
				Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
			Assert.Contains("ValheimPinSize 1.3.0 loaded", Host.LoadLog);
		}
	}

	public class LocalizationTests : PluginTest
	{
		[Fact]
		public void Load_CopiesTheBundledFile_AndRegistersItsWords()
		{
			string bundled = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Localization", "English.yaml");
			Assert.Equal(File.ReadAllText(bundled), Host.LoadedLocalization);
			Assert.Equal("Minimap pin size", Valheim.Localization.Instance.Localize("$mod_pinsize_minimap"));
		}

		[Fact]
		public void EditedCopy_IsKept_AndOnlyKeyValueLinesRegister()
		{
			string edited = "# mod_pinsize_comment: no\nmod_pinsize_nocolon\nmod_pinsize_empty:\n\nmod_pinsize_note: edited: by hand\n";
			File.WriteAllText(Host.LocalizationCopy, edited);
			typeof(Plugin).GetMethod("LoadLocalization", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			Assert.Equal(edited, File.ReadAllText(Host.LocalizationCopy));
			Assert.Equal("edited: by hand", Valheim.Localization.Instance.Localize("$mod_pinsize_note"));
			Assert.Equal("$mod_pinsize_empty", Valheim.Localization.Instance.Localize("$mod_pinsize_empty"));
		}
	}
}

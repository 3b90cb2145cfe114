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

	public class PinTests : PluginTest
	{
		private static float Size(Minimap.PinData pin)
		{
			Assert.Equal(pin.m_uiElement.sizeDelta.x, pin.m_uiElement.sizeDelta.y);
			return pin.m_uiElement.sizeDelta.x;
		}

		[Fact]
		public void Frame_SizesPinsByMap_DoubledWorldSizeAndPulse()
		{
			var minimap = new GameObject("Minimap").AddComponent<Minimap>();
			var small = minimap.AddPin(false);
			var big = minimap.AddPin(true);
			var doubled = minimap.AddPin(true, doubleSize: true);
			var world = minimap.AddPin(true, worldSize: 200f);
			var animated = minimap.AddPin(false, animate: true);
			Engine.RunFrame();
			Assert.Equal(32f, Size(small));
			Assert.Equal(48f, Size(big));
			Assert.Equal(96f, Size(doubled));
			Assert.Equal(200f, Size(world));
			Assert.Equal(32f * (0.8f + MathF.Sin(Time.time * 5f) * 0.2f), Size(animated), 4);
		}

		[Fact]
		public void ZoomedOut_ShrinksBigMapPinsOnly_DownToTheMinimum_UnlessTurnedOff()
		{
			var minimap = new GameObject("Minimap").AddComponent<Minimap>();
			var small = minimap.AddPin(false);
			var big = minimap.AddPin(true);
			minimap.SetZoom(0.65f);
			Engine.RunFrame();
			Assert.Equal(31.2f, Size(big), 3);
			Assert.Equal(32f, Size(small));
			minimap.SetZoom(1.5f);
			Engine.RunFrame();
			Assert.Equal(48f * 0.3f, Size(big), 3);
			Plugin.EnableZoomScaling.Value = false;
			Engine.RunFrame();
			Assert.Equal(48f, Size(big));
		}
	}
}

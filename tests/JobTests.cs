using System;
using System.IO;
using System.Linq;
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
}

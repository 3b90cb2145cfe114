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
			// Harmony.GetPatchInfo lists the owners of the patches on a method, and the plug-in's
			// GUID must be among them for both Minimap.UpdatePins and Settings.InitializeTabs.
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
			// The bundled file sits in a Localization folder next to the plug-in assembly, and the
			// copy made at load must have exactly the same text.
			string bundled = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Localization", "English.yaml");
			Assert.Equal(File.ReadAllText(bundled), Host.LoadedLocalization);
			Assert.Equal("Minimap pin size", Valheim.Localization.Instance.Localize("$mod_pinsize_minimap"));
		}

		[Fact]
		public void EditedCopy_IsKept_AndOnlyKeyValueLinesRegister()
		{
			// Holds one line of each kind: a # comment, a line with no colon, a key with an empty
			// value, a blank line, and a value that itself contains a colon, which stays in the
			// value, so the split is at the first colon.
			string edited = "# mod_pinsize_comment: no\nmod_pinsize_nocolon\nmod_pinsize_empty:\n\nmod_pinsize_note: edited: by hand\n";
			File.WriteAllText(Host.LocalizationCopy, edited);
			// LoadLocalization is private and static, so reflection runs it again; the file
			// staying unchanged shows that an existing copy is not overwritten.
			typeof(Plugin).GetMethod("LoadLocalization", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			Assert.Equal(edited, File.ReadAllText(Host.LocalizationCopy));
			Assert.Equal("edited: by hand", Valheim.Localization.Instance.Localize("$mod_pinsize_note"));
			// A key that was never registered comes back unchanged, $ sign included, so the empty
			// value was skipped.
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
			// After one frame, 32 and 48 are the default minimap and big-map sizes, the doubled
			// pin gets 96, and a pin with its own world size keeps 200.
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
			// At zoom 0.65 the big-map pin shrinks to 31.2, which is 0.65 of 48, while the minimap
			// pin keeps 32.
			Assert.Equal(31.2f, Size(big), 3);
			Assert.Equal(32f, Size(small));
			minimap.SetZoom(1.5f);
			Engine.RunFrame();
			// At zoom 1.5 the size stops at 0.3 of 48, the ZoomScalingMinSize value, and switching
			// EnableZoomScaling off gives the full 48 again on the next frame.
			Assert.Equal(48f * 0.3f, Size(big), 3);
			Plugin.EnableZoomScaling.Value = false;
			Engine.RunFrame();
			Assert.Equal(48f, Size(big));
		}
	}

	public class SettingsTabTests : PluginTest
	{
		private static string Text(Transform row, string child)
		{
			// Takes the first TMP_Text under the named child, inactive ones included, so the text
			// is found even while the tab page is hidden.
			return row.Find(child).GetComponentsInChildren<TMP_Text>(true)[0].text;
		}

		[Fact]
		public void Open_AddsThePinSizeTabOnce()
		{
			var settings = OpenSettings();
			var tab = PinSizeTab(settings);
			Assert.Equal("ValheimPinSizeTabButton", tab.m_button.name);
			// The new tab button must have no KeyHint child and must show Pin Size on every label,
			// and its page must start hidden.
			Assert.Null(tab.m_button.transform.Find("KeyHint"));
			Assert.All(tab.m_button.GetComponentsInChildren<TMP_Text>(true), label => Assert.Equal("Pin Size", label.text));
			Assert.False(tab.m_page.gameObject.activeSelf);
			var minimapRow = Row(settings, "ValheimPinSize_MinimapRow");
			Assert.Equal(new[] { "Minimap pin size", "32" }, new[] { Text(minimapRow, "Title"), Text(minimapRow, "Value") });
			var bigMapRow = Row(settings, "ValheimPinSize_BigMapRow");
			Assert.Equal(new[] { "Big map pin size", "48" }, new[] { Text(bigMapRow, "Title"), Text(bigMapRow, "Value") });
			var checkboxRow = Row(settings, "CheckboxRow");
			Assert.Equal(new[] { "Enable zoom scaling (big map)", "✓" }, new[] { Text(checkboxRow, "CheckboxTitle"), Text(checkboxRow, "ZoomCheckbox") });
			Assert.Empty(tab.m_page.GetComponentsInChildren<SettingsTooltip>(true));
			// Closing and reopening must not add a second tab or button, so the tab is added only
			// once for each Settings object.
			settings.Close();
			settings.Open();
			Assert.Equal(2, settings.GetComponentInChildren<TabHandler>().m_tabs.Count);
			Assert.Single(tab.m_button.transform.parent.GetComponentsInChildren<Button>(true), button => button.name == "ValheimPinSizeTabButton");
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void Open_LeavesTheMenuAlone_WithoutTemplateTextOrButtons(bool removeText)
		{
			var settings = Settings.Create();
			var page = settings.gameObject.GetComponentInChildren<TabHandler>(true).m_tabs[0].m_page;
			// Either blanking the template's title and resolution label or destroying its Left and
			// Right buttons must leave the menu with its single tab.
			if (removeText)
				foreach (var text in new[] { page.Find("Title"), page.Find("Resolution").Find("Label") })
					text.GetComponent<TMP_Text>().text = "";
			else
				foreach (var button in new[] { "Left", "Right" })
					UnityEngine.Object.Destroy(page.Find("Resolution").Find(button).gameObject);
			settings.Open();
			Assert.Single(settings.GetComponentInChildren<TabHandler>().m_tabs);
			Assert.DoesNotContain(settings.GetComponentsInChildren<Button>(true), button => button.name == "ValheimPinSizeTabButton");
		}

		[Fact]
		public void Steppers_StepTheirSetting_SaveIt_AndTheNextFrameUsesIt()
		{
			var settings = OpenSettings();
			var minimap = new GameObject("Minimap").AddComponent<Minimap>();
			var pin = minimap.AddPin(false);
			var minimapRow = Row(settings, "ValheimPinSize_MinimapRow");
			Click(minimapRow, "Plus");
			Assert.Equal("33", Text(minimapRow, "Value"));
			// The file already shows 33 before any frame runs, so the click saves at once; the pin
			// takes the new size only on the next frame.
			Assert.Contains("MinimapPinSize = 33", File.ReadAllText(Host.ConfigFile));
			Engine.RunFrame();
			Assert.Equal(33f, pin.m_uiElement.sizeDelta.x);
			var bigMapRow = Row(settings, "ValheimPinSize_BigMapRow");
			Click(bigMapRow, "Minus");
			Assert.Equal("47", Text(bigMapRow, "Value"));
			Assert.Equal(47f, Plugin.BigMapPinSize.Value);
		}

		[Fact]
		public void Steppers_RoundFirst_AndHoldWithin8To128()
		{
			var row = Row(OpenSettings(), "ValheimPinSize_MinimapRow");
			// 32.6 plus one step must land on the whole number 34, and at the ends Minus leaves 8
			// at 8 and Plus leaves 128 at 128.
			Plugin.MinimapPinSize.Value = 32.6f;
			Click(row, "Plus");
			Assert.Equal(34f, Plugin.MinimapPinSize.Value);
			Plugin.MinimapPinSize.Value = 8f;
			Click(row, "Minus");
			Assert.Equal("8", Text(row, "Value"));
			Plugin.MinimapPinSize.Value = 128f;
			Click(row, "Plus");
			Assert.Equal("128", Text(row, "Value"));
		}

		[Fact]
		public void Checkbox_TogglesZoomScaling_WithGlyphTintAndSave()
		{
			var row = Row(OpenSettings(), "CheckboxRow");
			var checkbox = row.Find("ZoomCheckbox");
			Click(row, "ZoomCheckbox");
			Assert.False(Plugin.EnableZoomScaling.Value);
			Assert.Equal("", Text(row, "ZoomCheckbox"));
			// The stub Color keeps the default struct Equals, so each channel must match exactly;
			// an unchecked box shows no glyph and this tint, and a checked one shows ✓ and the
			// (0.8, 0.9, 1) tint.
			Assert.Equal(new UnityEngine.Color(0.3f, 0.3f, 0.3f), checkbox.GetComponent<Image>().color);
			Assert.Contains("EnableZoomScaling = false", File.ReadAllText(Host.ConfigFile));
			Click(row, "ZoomCheckbox");
			Assert.True(Plugin.EnableZoomScaling.Value);
			Assert.Equal("✓", Text(row, "ZoomCheckbox"));
			Assert.Equal(new UnityEngine.Color(0.8f, 0.9f, 1f), checkbox.GetComponent<Image>().color);
		}

		[Fact]
		public void Tab_KeepsItsLabels_ClosesOnOk_AndWorksAfterBack()
		{
			var settings = OpenSettings();
			var tab = PinSizeTab(settings);
			var labels = tab.m_button.GetComponentsInChildren<TMP_Text>(true);
			// With the labels reset to the raw key, selecting the tab must rewrite them to Pin
			// Size, and after one frame even a label changed to Graphics is set back.
			foreach (var label in labels) label.text = "$mod_pinsize_tab_name";
			settings.SelectTab(1);
			Assert.True(tab.m_page.gameObject.activeSelf);
			Assert.False(settings.GetComponentInChildren<TabHandler>().m_tabs[0].m_page.gameObject.activeSelf);
			Assert.All(labels, label => Assert.Equal("Pin Size", label.text));
			labels[0].text = "Graphics";
			Engine.RunFrame();
			Assert.Equal("Pin Size", labels[0].text);
			// Ok and Back must both close the menu, and after Back and reopening, the minimap Plus
			// still steps 32 to 33.
			Click(settings.transform, "Ok");
			Assert.False(settings.gameObject.activeSelf);
			settings.Open();
			settings.SelectTab(1);
			Click(settings.transform, "Back");
			Assert.False(settings.gameObject.activeSelf);
			settings.Open();
			Click(Row(settings, "ValheimPinSize_MinimapRow"), "Plus");
			Assert.Equal(33f, Plugin.MinimapPinSize.Value);
		}
	}
}

/*
 * Changes Valheim map pin sizes and adds a settings tab to edit them. Awake loads localization
 * strings from a YAML file, binds five config entries and then applies the Harmony patches. The
 * UpdatePins patch writes the configured sizes into the Minimap before the game's own pass, then
 * resizes pins with no world size afterwards and shrinks big-map pins as the map zooms out. The
 * InitializeTabs patch clones an existing settings tab button and builds a page of stepper and
 * checkbox rows whose clicks write straight into the shared config entries. It also registers a
 * PinSizeTab component that keeps the tab label localized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Valheim.SettingsGui;

namespace ValheimPinSize
{
    /// <summary>
    /// BepInEx entry point; the static config entries below are shared by the map patch and the
    /// settings page, so both always see the same values.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "garlano.ValheimPinSize";
        public const string PluginName = "ValheimPinSize";
        public const string PluginVersion = "1.2.0";

	/// <summary>
	/// Pin size in pixels for the minimap; BepInEx keeps it within the 8–128 range given at bind
	/// time, the same range Step clamps to.
	/// </summary>
	internal static ConfigEntry<float> MinimapPinSize;
	internal static ConfigEntry<float> BigMapPinSize;
	internal static ConfigEntry<bool> EnableZoomScaling;
	/// <summary>
	/// Big-map zoom level above which pins start to shrink; with zoom scaling enabled, zoom at or
	/// below this leaves sizes unscaled.
	/// </summary>
	internal static ConfigEntry<float> ZoomScalingThreshold;
	/// <summary>
	/// Scale factor applied at the far end of the zoom range; the shrink factor is clamped so it
	/// never drops below this value.
	/// </summary>
	internal static ConfigEntry<float> ZoomScalingMinSize;

	private void Awake()
	{
		LoadLocalization();
		MinimapPinSize = Config.Bind("General", "MinimapPinSize", 32f,
			new ConfigDescription("Pin size in pixels on the small minimap. Vanilla is 32.", new AcceptableValueRange<float>(8f, 128f)));
		BigMapPinSize = Config.Bind("General", "BigMapPinSize", 48f,
			new ConfigDescription("Pin size in pixels on the big fullscreen map. Vanilla is 48.", new AcceptableValueRange<float>(8f, 128f)));
		EnableZoomScaling = Config.Bind("General", "EnableZoomScaling", true,
			"Enable zoom-based pin scaling on big map (opt-out)");
		ZoomScalingThreshold = Config.Bind("General", "ZoomScalingThreshold", 0.3f,
			new ConfigDescription("Zoom level where scaling starts", new AcceptableValueRange<float>(0.015f, 1f)));
		ZoomScalingMinSize = Config.Bind("General", "ZoomScalingMinSize", 0.3f,
			new ConfigDescription("Minimum size at max zoom out", new AcceptableValueRange<float>(0.1f, 1f)));
		// Patching happens only after every config entry is bound, because the UpdatePins prefix
		// reads MinimapPinSize.Value and BigMapPinSize.Value without a null check.
		new Harmony(PluginGuid).PatchAll();
		Logger.LogInfo("ValheimPinSize 1.3.0 loaded");
	}

	// Copies the bundled English.yaml into the config folder if missing, then
	// registers each "key: value" line with the game's localization.
	private static void LoadLocalization()
	{
		try
		{
			// Bundled files are looked up next to the plugin assembly; the null fallback makes a
			// missing location resolve relative to the working directory.
			string pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
			string configFile = Path.Combine(Path.Combine(Paths.ConfigPath, PluginName, "Localization"), "English.yaml");
			// The copy only happens when the config copy is absent, so user edits to the YAML in
			// the config folder survive later launches.
			if (!File.Exists(configFile))
			{
				string bundledFile = Path.Combine(pluginDir, "Localization", "English.yaml");
				if (File.Exists(bundledFile))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(configFile));
					File.Copy(bundledFile, configFile, true);
				}
			}
			// With neither the config copy nor a bundled file present, no words are registered and
			// the built-in English fallbacks in the settings page are used.
			if (!File.Exists(configFile)) return;

			foreach (string rawLine in File.ReadAllLines(configFile))
			{
				string line = rawLine.Trim();
				if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
				// Splits on the first colon only, so "$mod_pinsize_tab_name: Pin Size: Big" gives
				// key "$mod_pinsize_tab_name" and value "Pin Size: Big".
				int colon = line.IndexOf(':');
				if (colon < 0) continue;
				string key = line.Substring(0, colon).Trim();
				string value = line.Substring(colon + 1).Trim();
				if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) continue;

				object localization = null;
				try
				{
					// The game's Localization type is reached by reflection on each line; if the
					// type or its Instance is not available yet, the line is skipped rather than
					// failing the whole load.
					var locType = Type.GetType("Valheim.Localization, assembly_valheim", false);
					if (locType != null)
						localization = locType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
				}
				catch { }
				if (localization == null) continue;

				try
				{
					// AddWord is looked up with an exact (string, string) signature; any exception
					// from the lookup or invoke is swallowed so one bad line doesn't stop the
					// rest.
					var addWord = localization.GetType().GetMethod("AddWord", new[] { typeof(string), typeof(string) });
					if (addWord != null)
						addWord.Invoke(localization, new object[] { key, value });
				}
				catch { }
			}
		}
		catch { }
	}

	// Minimap_UpdatePins_Patch - scales pins, bails for world-size pins
	[HarmonyPatch(typeof(Minimap), "UpdatePins")]
	private static class Minimap_UpdatePins_Patch
	{
		/// <summary>
		/// Cached handle to Minimap.m_pins, found on first use and reused by every later Postfix
		/// call.
		/// </summary>
		private static FieldInfo _pinsField;

		/// <summary>
		/// Runs before the game's UpdatePins, so the vanilla size fields already hold the
		/// configured values when the game positions and sizes its pins.
		/// </summary>
		private static void Prefix(Minimap __instance)
		{
			if (__instance == null) return;
			__instance.m_pinSizeSmall = MinimapPinSize.Value;
			__instance.m_pinSizeLarge = BigMapPinSize.Value;
		}

		/// <summary>
		/// Runs after the game's pass and overrides each eligible pin's size again, which is where
		/// double size, zoom shrink and pulse are applied.
		/// </summary>
		private static void Postfix(Minimap __instance)
		{
			if (__instance == null) return;

			if (_pinsField == null)
			{
				_pinsField = typeof(Minimap).GetField("m_pins", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				// If the field can't be found, the cache stays null and the lookup is retried on
				// the next call.
				if (_pinsField == null) return;
			}

			var pins = _pinsField.GetValue(__instance) as IList;
			if (pins == null) return;

			RectTransform largeRoot = __instance.m_pinRootLarge;

			foreach (var pinObj in pins)
			{
				var pin = pinObj as Minimap.PinData;

				// Never touch world-size pins; only scale clamped/bounded UI pins.
				if (pin == null || pin.m_uiElement == null || pin.m_worldSize > 0f) continue;

				// A pin counts as a big-map pin only when its UI element sits directly under the
				// large pin root; everything else gets the minimap size.
				bool isBig = largeRoot != null && pin.m_uiElement.parent == largeRoot;
				float baseSize = isBig ? BigMapPinSize.Value : MinimapPinSize.Value;
				float size = pin.m_doubleSize ? baseSize * 2f : baseSize;

				// Current zoom for large map zoom-out scaling
				float largeZoom = 0f;
				try
				{
					// m_largeZoom is read through reflection for each pin; if the read fails, zoom
					// stays 0 and no zoom shrink is applied.
					var lzField = typeof(Minimap).GetField("m_largeZoom", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (lzField != null)
						largeZoom = (float)(lzField.GetValue(__instance) ?? 0f);
				}
				catch { }

				// Big map only zoom scaling
				if (isBig && EnableZoomScaling != null && EnableZoomScaling.Value && largeZoom > ZoomScalingThreshold.Value)
				{
					// zoomT maps the range from the threshold up to zoom 1 onto 0–1; e.g.
					// threshold 0.3, zoom 0.65 gives (0.65−0.3)/0.7 = 0.5.
					float zoomT = (largeZoom - ZoomScalingThreshold.Value) / (1.0f - ZoomScalingThreshold.Value);
					// Linear shrink from 1 down to the minimum size: with zoomT 0.5 and minimum
					// 0.3, scale = 1 − 0.5×0.7 = 0.65, so a 48 px pin becomes 31.2 px.
					float scale = 1.0f - (zoomT * (1.0f - ZoomScalingMinSize.Value));
					// The clamp holds the factor between the minimum and 1, so zoom values past 1
					// still give exactly the minimum size instead of shrinking further.
					size *= Mathf.Clamp(scale, ZoomScalingMinSize.Value, 1.0f);
				}

				// Vanilla boss-pin pulse
				if (pin.m_animate)
					size *= 0.8f + Mathf.Sin(Time.time * 5f) * 0.2f;

				// Width and height are set to the same value, so pins stay square whatever their
				// template aspect.
				pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
				pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
			}
		}
	}

	/// <summary>
	/// ISettingsTab implementation for the mod page; TabButton and TabLabel are static, so they
	/// refer to the most recently built tab button.
	/// </summary>
	private class PinSizeTab : MonoBehaviour, ISettingsTab
	{
		/// <summary>
		/// The accessors keep no handlers, so this tab never raises the event itself.
		/// </summary>
		public event Action<string, int> SharedSettingChanged {
			add {}
			remove {}
		}

		internal static UnityEngine.UI.Button TabButton;
		/// <summary>
		/// Last resolved label text; Update keeps the button's TMP labels equal to it.
		/// </summary>
		internal static string TabLabel = "Pin Size";

		public void Initialize()
		{
			// Ensure tab button keeps "Pin Size" label after game language
			// system runs Localization.Localize() on all text components.
			if (TabButton != null)
			{
				try {
					// Falls back to the English label unless Localize returns non-empty text that
					// differs from the key itself.
					string resolved = "Pin Size";
					// Try localized key
					var locType = Type.GetType("Valheim.Localization, assembly_valheim");
					var inst = locType?.GetProperty("Instance", BindingFlags.Public|BindingFlags.Static)?.GetValue(null);
					var locMethod = inst?.GetType().GetMethod("Localize", new[] { typeof(string) });
					if (locMethod != null)
					{
						string localized = locMethod.Invoke(inst, new object[] { "$mod_pinsize_tab_name" }) as string;
						if (!string.IsNullOrEmpty(localized) && localized != "$mod_pinsize_tab_name")
							resolved = localized;
					}
					TabLabel = resolved;
					foreach (var txt in TabButton.GetComponentsInChildren<TMP_Text>(true))
						if (txt.name != "KeyHint" && txt.name != "Text") txt.text = resolved;
					foreach (var txt in TabButton.GetComponentsInChildren<Text>(true))
						if (txt.name != "KeyHint" && txt.name != "Text") txt.text = resolved;
				} catch { }
			}
		}
		public void Terminate() { }

		public void OnTabOpen(UnityEngine.UI.Button backButton, UnityEngine.UI.Button okButton)
		{
			if (TabButton == null) return;
			// GetComponentInParent also checks the object itself, so this passes whenever the tab
			// button still carries a Button component.
			if (TabButton.GetComponentInParent<UnityEngine.UI.Button>() == null) return;

			// Set resolved label explicitly - game's language system may have
			// overwritten the button text with $mod_pinsize_tab_name
			string resolved = "Pin Size";
			try {
				var locType = Type.GetType("Valheim.Localization, assembly_valheim");
				var inst = locType?.GetProperty("Instance", BindingFlags.Public|BindingFlags.Static)?.GetValue(null);
				var locMethod = inst?.GetType().GetMethod("Localize", new[] { typeof(string) });
				if (locMethod != null)
				{
					string localized = locMethod.Invoke(inst, new object[] { "$mod_pinsize_tab_name" }) as string;
					if (!string.IsNullOrEmpty(localized) && localized != "$mod_pinsize_tab_name")
						resolved = localized;
				}
			} catch { }
			TabLabel = resolved;
			foreach (var txt in TabButton.GetComponentsInChildren<TMP_Text>(true))
				if (txt.name != "KeyHint" && txt.name != "Text") txt.text = resolved;
			foreach (var txt in TabButton.GetComponentsInChildren<Text>(true))
				if (txt.name == "Label" || txt.name == "LabelSelected" || txt.transform.parent.name.Contains("Label")) txt.text = resolved;
		}
		/// <summary>
		/// This runs every frame while the page object is active and rewrites TMP labels to the
		/// last resolved tab label.
		/// </summary>
		private void Update()
		{
			if (TabButton != null)
			{
				foreach (var txt in TabButton.GetComponentsInChildren<TMP_Text>(true))
					if (txt.name != "KeyHint" && txt.name != "Text" && txt.text != TabLabel) txt.text = TabLabel;
			}
		}


		/// <summary>
		/// Settings are already saved into the config entries on each click, so OK has nothing to
		/// write and reports completion immediately.
		/// </summary>
		public void OnOkAsync(OkActionCompletedHandler done)
		{
			if (done != null) done();
		}

		public void OnBack() { }
		public void OnSharedSettingChanged(string setting, int value) { }
	}

	// Settings_InitializeTabs_Patch - adds the mod tab to Settings
	[HarmonyPatch]
	private static class Settings_InitializeTabs_Patch
	{
		private static MethodBase TargetMethod()
		{
			// The target method is resolved by name at patch time through AccessTools rather than
			// through the attribute.
			return AccessTools.Method(typeof(Settings), "InitializeTabs");
		}

		private static void Postfix(Settings __instance)
		{
			// Any exception while building the tab is swallowed, so a layout change in the
			// settings screen leaves settings working without the mod tab.
			try { BuildTab(__instance); } catch { }
		}

		private static void BuildTab(Settings settings)
		{
			var tabHandler = settings.GetComponentInChildren<TabHandler>();
			// The first existing tab serves as the template for button and page, so at least one
			// tab must exist.
			if (tabHandler == null || tabHandler.m_tabs.Count == 0) return;

			var templateTab = tabHandler.m_tabs[0];
			if (templateTab.m_button == null || templateTab.m_page == null) return;

			// If a button with the mod's name already sits beside the template, the tab was built
			// earlier and this call adds nothing.
			if (templateTab.m_button.transform.parent.Find("ValheimPinSizeTabButton") != null) return;

			// Grab template text for labels
			TMP_Text templateText = null;
			foreach (var txt in settings.GetComponentsInChildren<TMP_Text>(true))
			{
				// The template text is the first non-empty TMP_Text not inside any button, so it
				// has plain label styling rather than button styling.
				if (txt.GetComponentInParent<UnityEngine.UI.Button>(true) != null) continue;
				if (string.IsNullOrEmpty(txt.text)) continue;
				templateText = txt;
				break;
			}

			// Discover arrow templates for stepper - explicit left/right-named buttons.
			// Back/ok/close/cancel/delete buttons are never used as templates.
			var tabButtons = new HashSet<UnityEngine.UI.Button>();
			foreach (var tab in tabHandler.m_tabs)
				if (tab.m_button != null) tabButtons.Add(tab.m_button);

			UnityEngine.UI.Button leftTemplate = null;
			UnityEngine.UI.Button rightTemplate = null;
			UnityEngine.UI.Button fallbackTemplate = null;

			foreach (var btn in settings.GetComponentsInChildren<UnityEngine.UI.Button>(true))
			{
				// Tab buttons are excluded so a tab header is never cloned as an arrow.
				if (tabButtons.Contains(btn)) continue;
				string n = btn.name.ToLowerInvariant();
				// Name checks are substring and case-insensitive, so any button whose name
				// contains one of these words is skipped.
				if (n.Contains("back") || n.Contains("ok") || n.Contains("close") ||
				    n.Contains("cancel") || n.Contains("delete")) continue;

				// The first eligible button becomes the fallback; for left and right the loop
				// keeps overwriting, so the last matching button wins.
				if (fallbackTemplate == null) fallbackTemplate = btn;
				if (n.Contains("left")) leftTemplate = btn;
				if (n.Contains("right")) rightTemplate = btn;
			}

			// If no left/right templates found, use fallback for both
			if (leftTemplate == null || rightTemplate == null)
			{
				leftTemplate = fallbackTemplate;
				rightTemplate = fallbackTemplate;
			}

			// Without a text template or any eligible button the tab is not built at all.
			if (templateText == null || leftTemplate == null || rightTemplate == null) return;

			// Get the SettingsTabs list for adding our tab script
			var tabsField = AccessTools.Field(typeof(Settings), "SettingsTabs");
			// The tab component is added to this private Settings list later; if it can't be read,
			// no button or page is created.
			var tabsList = tabsField != null ? tabsField.GetValue(settings) as IList : null;
			if (tabsList == null) return;

			// Clone template tab button
			var tabButtonObj = UnityEngine.Object.Instantiate(templateTab.m_button.gameObject, templateTab.m_button.transform.parent, false);
			tabButtonObj.name = "ValheimPinSizeTabButton";
			string tabLabel = "Pin Size";
			try {
				var locType = Type.GetType("Valheim.Localization, assembly_valheim");
				var inst = locType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
				var locMethod = inst?.GetType().GetMethod("Localize", new[] { typeof(string) });
				if (locMethod != null)
				{
					string resolved = locMethod.Invoke(inst, new object[] { "$mod_pinsize_tab_name" }) as string;
					if (!string.IsNullOrEmpty(resolved) && resolved != "$mod_pinsize_tab_name")
						tabLabel = resolved;
				}
			} catch { }
			// The cloned key hint is destroyed so the new tab shows no copied shortcut hint.
			var stale = tabButtonObj.transform.Find("KeyHint");
			if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);
			foreach (var txt in tabButtonObj.GetComponentsInChildren<TMP_Text>(true))
				if (txt.name != "KeyHint" && txt.name != "Text") txt.text = tabLabel;
			foreach (var txt in tabButtonObj.GetComponentsInChildren<Text>(true))
				if (txt.name != "KeyHint" && txt.name != "Text") txt.text = tabLabel;
			PinSizeTab.TabButton = tabButtonObj.GetComponent<UnityEngine.UI.Button>();

			// Fix any remaining placeholder text in tab button - skip Selected children
			foreach (var txt in tabButtonObj.GetComponentsInChildren<TMP_Text>(true))
			{
				// This writes tabLabel over every text not under a "Selected" ancestor.
				if (!IsUnder(txt.transform, "Selected"))
					txt.text = tabLabel;
			}
			foreach (var txt in tabButtonObj.GetComponentsInChildren<Text>(true))
			{
				if (!IsUnder(txt.transform, "Selected"))
					txt.text = tabLabel;
			}

			// Create page content
			var pageObj = new GameObject("ValheimPinSizePage", typeof(RectTransform));
			var pageRect = pageObj.GetComponent<RectTransform>();
			CopyRect(templateTab.m_page, pageRect);
			pageRect.SetParent(templateTab.m_page.parent, false);
			pageObj.SetActive(false);

			// Rows container
			var rowsObj = new GameObject("Rows", typeof(RectTransform), typeof(VerticalLayoutGroup));
			var rowsRect = rowsObj.GetComponent<RectTransform>();
			rowsRect.SetParent(pageRect, false);
			rowsRect.anchorMin = Vector2.zero;
			rowsRect.anchorMax = Vector2.one;
			rowsRect.offsetMin = Vector2.zero;
			rowsRect.offsetMax = Vector2.zero;

			var layout = rowsObj.GetComponent<VerticalLayoutGroup>();
			// 32 px padding on every side and 24 px between rows; the layout group controls child
			// sizes and stretches each row to full width.
			layout.padding = new RectOffset(32, 32, 32, 32);
			layout.spacing = 24;
			layout.childAlignment = TextAnchor.UpperCenter;
			layout.childControlWidth = true;
			layout.childControlHeight = true;
			layout.childForceExpandWidth = true;
			layout.childForceExpandHeight = false;

			// Resolve labels at add time (localized)
			string minimapLabel = "Minimap pin size";
			try {
				var locType = Type.GetType("Valheim.Localization, assembly_valheim");
				var inst = locType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
				// Same rule as the tab label: the English text stays unless Localize returns
				// something non-empty that isn't the key.
				string raw = locType?.GetMethod("Localize", new[] { typeof(string) })?.Invoke(inst, new object[] { "$mod_pinsize_minimap" }) as string;
				if (!string.IsNullOrEmpty(raw) && raw != "$mod_pinsize_minimap") minimapLabel = raw;
			} catch {}
			string bigmapLabel = "Big map pin size";
			try {
				var locType = Type.GetType("Valheim.Localization, assembly_valheim");
				var inst = locType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
				string raw = locType?.GetMethod("Localize", new[] { typeof(string) })?.Invoke(inst, new object[] { "$mod_pinsize_bigmap" }) as string;
				if (!string.IsNullOrEmpty(raw) && raw != "$mod_pinsize_bigmap") bigmapLabel = raw;
			} catch {}

			AddStepperRow(rowsObj.transform, templateText, leftTemplate, rightTemplate,
				"ValheimPinSize_MinimapRow",
				minimapLabel,
				MinimapPinSize);
			AddStepperRow(rowsObj.transform, templateText, leftTemplate, rightTemplate,
				"ValheimPinSize_BigMapRow",
				bigmapLabel,
				BigMapPinSize);
		// The checkbox label is a fixed English string; it is not passed through Localize.
		AddCheckboxRow(rowsObj.transform, templateText, leftTemplate, rightTemplate,
			"Enable zoom scaling (big map)",
			EnableZoomScaling);

			// Wire up tab and SettingsTabs list entry
			var pinTab = pageObj.AddComponent<PinSizeTab>();
			var tabButton = tabButtonObj.GetComponent<UnityEngine.UI.Button>();
			PinSizeTab.TabButton = tabButton;
			// The new TabHandler entry pairs the cloned button with the new page; the component
			// goes into the Settings tab list alongside the existing tabs.
			tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = tabButton, m_page = pageRect });
			tabsList.Add(pinTab);
			var onSettingChanged = AccessTools.Method(typeof(Settings), "OnSharedSettingChanged");
			if (onSettingChanged != null)
				pinTab.SharedSettingChanged += (Action<string, int>)Delegate.CreateDelegate(typeof(Action<string, int>), settings, onSettingChanged);
		}

		/// <summary>
		/// Builds one row with a title on the left and a 48×48 toggle button; the arrow templates
		/// supply the button styling.
		/// </summary>
		private static void AddCheckboxRow(Transform parent, TMP_Text textTemplate, UnityEngine.UI.Button leftTemplate, UnityEngine.UI.Button rightTemplate, string title, ConfigEntry<bool> setting)
		{
			var rowObj = new GameObject("CheckboxRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
			rowObj.transform.SetParent(parent, false);

			var rowLayout = rowObj.GetComponent<HorizontalLayoutGroup>();
			rowLayout.spacing = 16;
			rowLayout.childAlignment = TextAnchor.MiddleCenter;
			rowLayout.childControlWidth = true;
			rowLayout.childControlHeight = true;
			rowLayout.childForceExpandWidth = true;
			rowLayout.childForceExpandHeight = false;

			var rowLayoutElement = rowObj.GetComponent<LayoutElement>();
			rowLayoutElement.minHeight = 72;
			// Each row is at least 72 px tall and takes the full width the parent layout gives it.
			rowLayoutElement.flexibleWidth = 1;

			var titleObj = UnityEngine.Object.Instantiate(textTemplate.gameObject, rowObj.transform, false);
			titleObj.name = "CheckboxTitle";
			StripTooltips(titleObj);
			// Layout components copied from the template are removed so the row's own layout group
			// and the LayoutElement added next decide the size.
			StripRootLayout(titleObj);
			titleObj.GetComponent<TMP_Text>().text = title;
			var titleElement = titleObj.AddComponent<LayoutElement>();
			titleElement.minWidth = 220;
			titleElement.flexibleWidth = 1;

			// Use left template as the base for checkbox styling
			var cbTemplateObj = (leftTemplate != null) ? leftTemplate.gameObject : (rightTemplate != null ? rightTemplate.gameObject : null);
			GameObject checkboxObj;
			if (cbTemplateObj != null)
			{
				checkboxObj = UnityEngine.Object.Instantiate(cbTemplateObj, rowObj.transform, false);
			}
			else
			{
				// Ultimate fallback: create a minimal checkbox
				checkboxObj = new GameObject("Checkbox", typeof(RectTransform), typeof(Image), typeof(UnityEngine.UI.Button));
				checkboxObj.transform.SetParent(rowObj.transform, false);
				checkboxObj.AddComponent<UnityEngine.UI.Button>().onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
			}
			checkboxObj.name = "ZoomCheckbox";
			StripTooltips(checkboxObj);
			StripRootLayout(checkboxObj);

			var cbButton = checkboxObj.GetComponent<UnityEngine.UI.Button>();
			// Replacing the click event drops listeners cloned from the template button, so
			// clicking runs only the handlers added here.
			cbButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();

			// The glyph may be a TMP_Text or a UI.Text depending on the template.
			TMP_Text cbText = checkboxObj.GetComponentInChildren<TMP_Text>(true);
			Text cbUiText = (cbText == null) ? checkboxObj.GetComponentInChildren<Text>(true) : null;

			// Add click handler to toggle; label is updated by the visual sync listener below.
			cbButton.onClick.AddListener(delegate { setting.Value = !setting.Value; });

			cbButton.onClick.AddListener(delegate {
				try
				{
					// Darken background when off, lighten when on
					var checkImg = checkboxObj.GetComponent<Image>();
					if (checkImg != null) {
						// Light blue-white when on and dark grey when off; the glyph is a check
						// mark or empty text.
						checkImg.color = setting.Value ? new UnityEngine.Color(0.8f, 0.9f, 1f) : new UnityEngine.Color(0.3f, 0.3f, 0.3f);
					}
					if (cbText != null) cbText.text = setting.Value ? "✓" : "";
					else if (cbUiText != null) cbUiText.text = setting.Value ? "✓" : "";
				}
				catch {}
			});

			// Set initial color state
			var checkImgRef = checkboxObj.GetComponent<Image>();
			if (checkImgRef != null) {
				checkImgRef.color = setting.Value ? new UnityEngine.Color(0.8f, 0.9f, 1f) : new UnityEngine.Color(0.3f, 0.3f, 0.3f);
			}

			if (cbText != null) { cbText.text = setting.Value ? "✓" : ""; cbText.fontSize = 24; }
			else if (cbUiText != null) { cbUiText.text = setting.Value ? "✓" : ""; }

			var cbWidth = checkboxObj.AddComponent<LayoutElement>();
			cbWidth.minWidth = 48;
			cbWidth.minHeight = 48;
			cbWidth.preferredWidth = 48;
			cbWidth.preferredHeight = 48;
			cbWidth.flexibleWidth = 0;
			cbWidth.flexibleHeight = 0;
		}

		/// <summary>
		/// Builds a row of title, minus button, value text and plus button; each button press
		/// changes the setting by one pixel through Step.
		/// </summary>
		private static void AddStepperRow(Transform parent, TMP_Text textTemplate, UnityEngine.UI.Button leftTemplate, UnityEngine.UI.Button rightTemplate, string rowName, string title, ConfigEntry<float> setting)
		{
			var rowObj = new GameObject(rowName, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
			rowObj.transform.SetParent(parent, false);

			var rowLayout = rowObj.GetComponent<HorizontalLayoutGroup>();
			rowLayout.spacing = 16;
			rowLayout.childAlignment = TextAnchor.MiddleCenter;
			rowLayout.childControlWidth = true;
			rowLayout.childControlHeight = true;
			rowLayout.childForceExpandWidth = false;
			rowLayout.childForceExpandHeight = false;

			var rowLayoutElement = rowObj.GetComponent<LayoutElement>();
			rowLayoutElement.minHeight = 72;
			rowLayoutElement.flexibleWidth = 1;

			// Label - stretch to fill
			var titleObj = UnityEngine.Object.Instantiate(textTemplate.gameObject, rowObj.transform, false);
			titleObj.name = "Title";
			StripTooltips(titleObj);
			StripRootLayout(titleObj);
			titleObj.GetComponent<TMP_Text>().text = title;
			var titleElement = titleObj.AddComponent<LayoutElement>();
			titleElement.minWidth = 220;
			titleElement.flexibleWidth = 1;

			// Left arrow - fixed size 32x32
			var leftObj = UnityEngine.Object.Instantiate(leftTemplate.gameObject, rowObj.transform, false);
			leftObj.name = "Minus";
			StripTooltips(leftObj);
			StripRootLayout(leftObj);
			var leftButton = leftObj.GetComponent<UnityEngine.UI.Button>();
			// A fresh click event drops any listeners copied from the cloned arrow template.
			leftButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
			SetButtonText(leftObj, "-");
			var leftWidth = leftObj.AddComponent<LayoutElement>();
			leftWidth.minWidth = 32;
			leftWidth.minHeight = 32;
			leftWidth.preferredWidth = 32;
			leftWidth.preferredHeight = 32;
			leftWidth.flexibleWidth = 0;
			leftWidth.flexibleHeight = 0;

			// Value - fixed minimum width, right-aligned
			var valueObj = UnityEngine.Object.Instantiate(textTemplate.gameObject, rowObj.transform, false);
			valueObj.name = "Value";
			StripTooltips(valueObj);
			StripRootLayout(valueObj);
			var valueText = valueObj.GetComponent<TMP_Text>();
			valueText.alignment = TextAlignmentOptions.Right;
			// The value text uses three quarters of the template font size.
			valueText.fontSize *= 0.75f;
			var valueLayout = valueObj.AddComponent<LayoutElement>();
			valueLayout.minWidth = 70;
			valueLayout.flexibleWidth = 0;

			// Right arrow - fixed size 32x32
			var rightObj = UnityEngine.Object.Instantiate(rightTemplate.gameObject, rowObj.transform, false);
			rightObj.name = "Plus";
			StripTooltips(rightObj);
			StripRootLayout(rightObj);
			var rightButton = rightObj.GetComponent<UnityEngine.UI.Button>();
			rightButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
			SetButtonText(rightObj, "+");
			var rightWidth = rightObj.AddComponent<LayoutElement>();
			rightWidth.minWidth = 32;
			rightWidth.minHeight = 32;
			rightWidth.preferredWidth = 32;
			rightWidth.preferredHeight = 32;
			rightWidth.flexibleWidth = 0;
			rightWidth.flexibleHeight = 0;

			leftButton.onClick.AddListener(delegate
			{
				Step(setting, valueText, -1);
			});

			rightButton.onClick.AddListener(delegate
			{
				Step(setting, valueText, 1);
			});

			// The value is shown rounded to a whole pixel, e.g. 47.6 shows as 48.
			valueText.text = Mathf.RoundToInt(setting.Value).ToString();
		}

		private static void Step(ConfigEntry<float> setting, TMP_Text valueText, int direction)
		{
			// Rounds the current value before stepping, so 31.6 becomes 32 and one press up gives
			// 33.
			float newVal = Mathf.RoundToInt(setting.Value) + direction;
			// The clamp matches the config range, so at 128 another press up keeps 128.
			setting.Value = Mathf.Clamp(newVal, 8f, 128f);
			valueText.text = Mathf.RoundToInt(setting.Value).ToString();
		}


		private static void SetButtonText(GameObject buttonObj, string label)
		{
			// Every text under the button, active or inactive, gets the label, in both TMP and
			// legacy UI text.
			foreach (var txt in buttonObj.GetComponentsInChildren<TMP_Text>(true)) txt.text = label;
			foreach (var txt in buttonObj.GetComponentsInChildren<Text>(true)) txt.text = label;
		}

		/// <summary>
		/// Only the object's own components are checked, not its children, so layout inside a
		/// cloned button stays intact.
		/// </summary>
		private static void StripRootLayout(GameObject obj)
		{
			foreach (var comp in obj.GetComponents<UnityEngine.Component>())
			{
				var t = comp.GetType();
				if (t == typeof(LayoutElement) || t == typeof(HorizontalLayoutGroup) ||
				    t == typeof(UnityEngine.UI.VerticalLayoutGroup) || t == typeof(UnityEngine.UI.ContentSizeFitter))
					UnityEngine.Object.Destroy(comp);
			}
		}

		private static void StripTooltips(GameObject obj)
		{
			foreach (var comp in obj.GetComponentsInChildren<UnityEngine.Component>(true))
			{
				// Matching is by type name, and covers children, including inactive ones.
				if (comp.GetType().Name == "SettingsTooltip")
				{
					UnityEngine.Object.Destroy(comp);
				}
			}
		}

		/// <summary>
		/// Walks ancestors only, starting at the parent, so a node named "Selected" itself doesn't
		/// count.
		/// </summary>
		private static bool IsUnder(Transform node, string name)
		{
			for (var p = node.parent; p != null; p = p.parent)
				if (p.name == name) return true;
			return false;
		}

		/// <summary>
		/// Copies anchors, offsets, pivot and size, and resets scale to 1, so the new page lines up
		/// with the template page under the same parent.
		/// </summary>
		private static void CopyRect(RectTransform source, RectTransform target)
		{
			target.anchorMin = source.anchorMin;
			target.anchorMax = source.anchorMax;
			target.offsetMin = source.offsetMin;
			target.offsetMax = source.offsetMax;
			target.pivot = source.pivot;
			target.anchoredPosition = source.anchoredPosition;
			target.sizeDelta = source.sizeDelta;
			target.localScale = Vector3.one;
		}
	}
	}
}

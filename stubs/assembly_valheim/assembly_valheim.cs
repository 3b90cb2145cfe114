// Stand-in for the game Valheim (assembly_valheim.dll): its localization, a minimap that sizes its
// pins each frame, and a settings menu with one tab, built from code in place of the game's prefab.
// Not the game: no world, no map drawing, no real settings behind the menu's controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace Valheim
{
	public class Localization
	{
		private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

		public static Localization Instance { get; } = new Localization();

		public void AddWord(string key, string value)
		{
			m_words[key] = value;
		}

		// Each registered $key is replaced by its word; unknown tokens are left as they are.
		public string Localize(string text)
		{
			return Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
		}
	}
}

namespace Valheim.SettingsGui
{
	public delegate void OkActionCompletedHandler();

	public interface ISettingsTab
	{
		event Action<string, int> SharedSettingChanged;
		void Initialize();
		void Terminate();
		void OnTabOpen(Button backButton, Button okButton);
		void OnOkAsync(OkActionCompletedHandler done);
		void OnBack();
		void OnSharedSettingChanged(string setting, int value);
	}
}

public class Minimap : MonoBehaviour
{
	public class PinData
	{
		public RectTransform m_uiElement;
		public float m_worldSize;
		public bool m_doubleSize;
		public bool m_animate;
	}

	public float m_pinSizeSmall = 32f;
	public float m_pinSizeLarge = 48f;
	public RectTransform m_pinRootSmall;
	public RectTransform m_pinRootLarge;
	private readonly List<PinData> m_pins = new List<PinData>();
	private float m_largeZoom = 0.1f;

	private void Awake()
	{
		m_pinRootSmall = AddRect(transform, "PinRootSmall");
		m_pinRootLarge = AddRect(transform, "PinRootLarge");
	}

	private static RectTransform AddRect(Transform parent, string name)
	{
		var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
		rect.SetParent(parent, false);
		return rect;
	}

	public PinData AddPin(bool bigMap, bool doubleSize = false, float worldSize = 0f, bool animate = false)
	{
		var pin = new PinData { m_doubleSize = doubleSize, m_worldSize = worldSize, m_animate = animate };
		pin.m_uiElement = AddRect(bigMap ? m_pinRootLarge : m_pinRootSmall, "Pin");
		m_pins.Add(pin);
		return pin;
	}

	// 0 is fully zoomed in, 1 fully zoomed out.
	public void SetZoom(float zoom)
	{
		m_largeZoom = zoom;
	}

	private void Update()
	{
		UpdatePins();
	}

	private void UpdatePins()
	{
		foreach (var pin in m_pins)
		{
			float size = pin.m_uiElement.parent == m_pinRootLarge ? m_pinSizeLarge : m_pinSizeSmall;
			if (pin.m_doubleSize) size *= 2f;
			if (pin.m_worldSize > 0f) size = pin.m_worldSize;
			pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
			pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
		}
	}
}

public class SettingsTooltip : MonoBehaviour
{
}

public class TabHandler : MonoBehaviour
{
	[Serializable]
	public class Tab
	{
		public Button m_button;
		public RectTransform m_page;
	}

	public List<Tab> m_tabs = new List<Tab>();
}

public class Settings : MonoBehaviour
{
	private List<ISettingsTab> SettingsTabs = new List<ISettingsTab>();
	private TabHandler m_tabHandler;
	private Button m_backButton;
	private Button m_okButton;

	// The menu as the game's prefab has it: one tab button (label, KeyHint, Selected) and its page
	// (a title and a row with Left and Right arrows), then Back and Ok.
	public static Settings Create()
	{
		var settings = new GameObject("Settings", typeof(RectTransform)).AddComponent<Settings>();
		settings.m_tabHandler = AddChild(settings.transform, "Tabs", typeof(TabHandler)).GetComponent<TabHandler>();
		var button = AddChild(settings.m_tabHandler.transform, "Graphics", typeof(Button), typeof(Image)).GetComponent<Button>();
		AddText(button.transform, "Label", "Graphics");
		AddText(button.transform, "KeyHint", "Q");
		AddText(AddChild(button.transform, "Selected").transform, "Label", "Graphics");
		var page = AddChild(settings.transform, "GraphicsPage").GetComponent<RectTransform>();
		AddText(page, "Title", "Graphics");
		var row = AddChild(page, "Resolution").transform;
		AddText(row, "Label", "Resolution");
		foreach (var (name, glyph) in new[] { ("Left", "<"), ("Right", ">") })
			AddText(AddChild(row, name, typeof(Button), typeof(Image), typeof(SettingsTooltip)).transform, "Glyph", glyph);
		settings.m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = page });
		settings.m_backButton = AddChild(settings.transform, "Back", typeof(Button)).GetComponent<Button>();
		settings.m_backButton.onClick.AddListener(settings.OnBack);
		settings.m_okButton = AddChild(settings.transform, "Ok", typeof(Button)).GetComponent<Button>();
		settings.m_okButton.onClick.AddListener(settings.OnOk);
		settings.gameObject.SetActive(false);
		return settings;
	}

	private static GameObject AddChild(Transform parent, string name, params Type[] components)
	{
		var child = new GameObject(name, components.Append(typeof(RectTransform)).ToArray());
		child.transform.SetParent(parent, false);
		return child;
	}

	private static void AddText(Transform parent, string name, string text)
	{
		AddChild(parent, name, typeof(TMP_Text)).GetComponent<TMP_Text>().text = text;
	}

	public void Open()
	{
		gameObject.SetActive(true);
		InitializeTabs();
		foreach (var tab in SettingsTabs)
			tab.Initialize();
	}

	// Each tab page that holds an ISettingsTab takes part in the menu's callbacks.
	private void InitializeTabs()
	{
		SettingsTabs.Clear();
		foreach (var tab in m_tabHandler.m_tabs)
		{
			var settingsTab = tab.m_page.GetComponent<ISettingsTab>();
			if (settingsTab != null) SettingsTabs.Add(settingsTab);
		}
	}

	public void SelectTab(int index)
	{
		for (int i = 0; i < m_tabHandler.m_tabs.Count; i++)
			m_tabHandler.m_tabs[i].m_page.gameObject.SetActive(i == index);
		m_tabHandler.m_tabs[index].m_page.GetComponent<ISettingsTab>()?.OnTabOpen(m_backButton, m_okButton);
	}

	// The menu closes once every tab has called done.
	private void OnOk()
	{
		int pending = SettingsTabs.Count;
		if (pending == 0) Close();
		foreach (var tab in SettingsTabs.ToArray())
			tab.OnOkAsync(() =>
			{
				if (--pending == 0) Close();
			});
	}

	private void OnBack()
	{
		foreach (var tab in SettingsTabs)
			tab.OnBack();
		Close();
	}

	public void Close()
	{
		foreach (var tab in SettingsTabs)
			tab.Terminate();
		gameObject.SetActive(false);
	}

	private void OnSharedSettingChanged(string setting, int value)
	{
		foreach (var tab in SettingsTabs)
			tab.OnSharedSettingChanged(setting, value);
	}
}

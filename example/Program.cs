// Plays the host's part through the stand-ins: BepInEx loads the plug-in with its config in
// BepInEx/config under the current folder, then the game shows its minimap and settings menu.
using System;
using System.Linq;
using TMPro;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<ValheimPinSize.Plugin>();

var minimap = new GameObject("Minimap").AddComponent<Minimap>();
var pins = new[]
{
	("minimap pin", minimap.AddPin(false)),
	("big-map pin", minimap.AddPin(true)),
	("doubled big-map pin", minimap.AddPin(true, doubleSize: true)),
	("world-size pin", minimap.AddPin(false, worldSize: 200f)),
};
Engine.RunFrame();
foreach (var (label, pin) in pins)
	Console.WriteLine($"{label}: {pin.m_uiElement.sizeDelta.x}");

var settings = Settings.Create();
settings.Open();
var tabs = settings.GetComponentInChildren<TabHandler>().m_tabs;
settings.SelectTab(tabs.Count - 1);
Engine.RunFrame();
foreach (var tab in tabs)
	Console.WriteLine($"tab {tab.m_button.name}: {tab.m_button.GetComponentsInChildren<TMP_Text>(true).First().text}");
foreach (var row in tabs.Last().m_page.Find("Rows").GetComponentsInChildren<UnityEngine.UI.HorizontalLayoutGroup>(true))
	Console.WriteLine("  " + string.Join(" ", row.GetComponentsInChildren<TMP_Text>(true).Select(text => text.text)));

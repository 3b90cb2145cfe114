// Stand-in for the BepInEx plug-in loader (BepInEx.dll): the plug-in attribute and base class,
// the config folder, a config file that reads and saves its entries, and a console logger.
// Not BepInEx: it loads nothing by itself; a host adds the plug-in to a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}

		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>();
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
			Logger = new ManualLogSource(info.Name);
		}

		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }
	}

	public static class Paths
	{
		public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		private readonly string path;
		private readonly Dictionary<string, string> valuesInFile = new Dictionary<string, string>();
		private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

		public ConfigFile(string path)
		{
			this.path = path;
			if (!File.Exists(path)) return;
			string section = "";
			foreach (string rawLine in File.ReadAllLines(path))
			{
				string line = rawLine.Trim();
				int equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
				else if (!line.StartsWith("#") && equals > 0)
					valuesInFile[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			return Bind(section, key, defaultValue, new ConfigDescription(description));
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			// Every call adds a new entry, even for a section and key that are already bound,
			// unlike BepInEx, which returns the entry it already holds for that pair.
			var entry = new ConfigEntry<T>(this, section, key, configDescription);
			entries.Add(entry);
			T value = defaultValue;
			// An unreadable value keeps the default.
			try
			{
				if (valuesInFile.TryGetValue(section + "." + key, out string text))
					value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
			}
			catch (FormatException) { }
			entry.Value = value;
			return entry;
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var writer = new StreamWriter(path))
			{
				foreach (var section in entries.GroupBy(entry => entry.Section))
				{
					writer.WriteLine("[" + section.Key + "]");
					foreach (var entry in section)
					{
						string text = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
						writer.WriteLine();
						writer.WriteLine("## " + entry.Description.Description);
						writer.WriteLine(entry.Key + " = " + (entry.BoxedValue is bool ? text.ToLowerInvariant() : text));
					}
					writer.WriteLine();
				}
			}
		}
	}

	public abstract class ConfigEntryBase
	{
		internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
		{
			ConfigFile = file;
			Section = section;
			Key = key;
			Description = description;
		}

		public ConfigFile ConfigFile { get; }
		public string Section { get; }
		public string Key { get; }
		public ConfigDescription Description { get; }
		public abstract object BoxedValue { get; }
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description)
			: base(file, section, key, description)
		{
		}

		// A value is held within the acceptable range, then the file is saved.
		public T Value
		{
			get => value;
			// This stub clamps and saves on every set, even when the value is unchanged, unlike
			// BepInEx, which returns early on an equal value and otherwise raises SettingChanged.
			set
			{
				this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
				ConfigFile.Save();
			}
		}

		public override object BoxedValue => value;
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public T MinValue { get; }
		public T MaxValue { get; }

		public override object Clamp(object value)
		{
			if (MinValue.CompareTo(value) > 0) return MinValue;
			if (MaxValue.CompareTo(value) < 0) return MaxValue;
			return value;
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public ManualLogSource(string sourceName)
		{
			SourceName = sourceName;
		}

		public string SourceName { get; }

		public void LogInfo(object data)
		{
			// Prints straight to the console, unlike BepInEx, which passes the message to its
			// registered log listeners.
			Console.WriteLine("[Info   :" + SourceName + "] " + data);
		}
	}
}

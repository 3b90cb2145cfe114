// Stand-in for the Unity engine (UnityEngine.dll): a plain scene of GameObjects and components
// that lets the plug-in run. Not Unity: no rendering, layout or serialization; the members are the
// ones the plug-in, BepInEx and the game call, plus Engine.RunFrame, which plays the player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public virtual string name { get; set; }

		// A clone with its components and children, under the given parent.
		public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
		{
			var copy = new GameObject(original);
			copy.transform.SetParent(parent, instantiateInWorldSpace);
			return copy;
		}

		public static void Destroy(Object obj)
		{
			// Takes effect at once, unlike Unity, which destroys at the end of the frame; nothing
			// here marks the object as destroyed, so it never compares equal to null the way a
			// destroyed Unity object does.
			if (obj is Component component)
				component.gameObject.components.Remove(component);
			else if (obj is GameObject gameObject)
			{
				gameObject.transform.SetParent(null, false);
				GameObject.roots.Remove(gameObject);
			}
		}
	}

	public sealed class GameObject : Object
	{
		// Objects without a parent; a frame walks the scene from them.
		internal static readonly List<GameObject> roots = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
			roots.Add(this);
			foreach (var type in components)
				if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
		}

		internal GameObject(GameObject original)
		{
			name = original.name;
			activeSelf = original.activeSelf;
			// The copies get no Awake, unlike Unity, which sends Awake to the clone's behaviours
			// when the clone is active.
			foreach (var component in original.components)
				Attach(component.Copy());
			roots.Add(this);
			foreach (var child in original.transform.children)
				new GameObject(child.gameObject).transform.SetParent(transform, false);
		}

		public Transform transform => (Transform)components[0];
		public bool activeSelf { get; private set; } = true;
		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			activeSelf = value;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type type)
		{
			var component = Attach((Component)Activator.CreateInstance(type));
			// Awake is sent even to an inactive object and nothing follows it, unlike Unity, which
			// holds Awake until the object is active and also sends OnEnable and Start.
			if (component is MonoBehaviour behaviour) behaviour.Call("Awake");
			return component;
		}

		public T GetComponent<T>()
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public T[] GetComponents<T>()
		{
			return components.OfType<T>().ToArray();
		}

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		}

		// This object first, then its children depth first; inactive ones only when asked for.
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var found = new List<T>();
			Collect(found, includeInactive);
			return found.ToArray();
		}

		private void Collect<T>(List<T> found, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) return;
			found.AddRange(components.OfType<T>());
			foreach (var child in transform.children)
				child.gameObject.Collect(found, includeInactive);
		}

		private Component Attach(Component component)
		{
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		internal void RunUpdate()
		{
			if (!activeSelf) return;
			foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
				behaviour.Call("Update");
			foreach (var child in transform.children.ToArray())
				child.gameObject.RunUpdate();
		}
	}

	// The stand-in's player loop: one call is one frame.
	public static class Engine
	{
		public const float FrameTime = 0.02f;

		public static void RunFrame()
		{
			Time.time += FrameTime;
			foreach (var root in GameObject.roots.ToArray())
				root.RunUpdate();
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public override string name
		{
			get => gameObject.name;
			set => gameObject.name = value;
		}

		internal virtual Component Copy()
		{
			// A shallow copy, so reference fields such as a Button's onClick are shared with the
			// original, unlike Unity's Instantiate, which gives the clone its own event without
			// the listeners added at run time.
			return (Component)MemberwiseClone();
		}

		public T GetComponent<T>()
		{
			return gameObject.GetComponent<T>();
		}

		public T GetComponentInChildren<T>()
		{
			return gameObject.GetComponentInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			return gameObject.GetComponentsInChildren<T>(includeInactive);
		}

		public T GetComponentInParent<T>(bool includeInactive = false)
		{
			for (var node = transform; node != null; node = node.parent)
			{
				var found = node.gameObject.GetComponent<T>();
				if (found != null && (includeInactive || node.gameObject.activeInHierarchy)) return found;
			}
			return default;
		}
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
		// Unity calls Awake and Update by name, whatever their access.
		internal void Call(string message)
		{
			GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
		}
	}

	public class Transform : Component
	{
		internal List<Transform> children = new List<Transform>();
		public Transform parent { get; private set; }
		public Vector3 localScale { get; set; } = Vector3.one;

		internal override Component Copy()
		{
			var copy = (Transform)base.Copy();
			copy.children = new List<Transform>();
			copy.parent = null;
			return copy;
		}

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			// worldPositionStays is ignored, unlike Unity, which keeps the world position when it
			// is true.
			if (this.parent != null) this.parent.children.Remove(this);
			else GameObject.roots.Remove(gameObject);
			this.parent = parent;
			if (parent != null) parent.children.Add(this);
			else GameObject.roots.Add(gameObject);
		}

		public Transform Find(string name)
		{
			// Only a direct child's name is matched, unlike Unity, which also accepts a
			// slash-separated path.
			return children.FirstOrDefault(child => child.name == name);
		}
	}

	public class RectTransform : Transform
	{
		public enum Axis { Horizontal, Vertical }

		public Vector2 anchorMin { get; set; }
		public Vector2 anchorMax { get; set; }
		public Vector2 offsetMin { get; set; }
		public Vector2 offsetMax { get; set; }
		public Vector2 pivot { get; set; }
		public Vector2 anchoredPosition { get; set; }
		public Vector2 sizeDelta { get; set; }

		// With both anchors at one point, as on a pin, the size is sizeDelta.
		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
		}
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero => new Vector2(0f, 0f);
		public static Vector2 one => new Vector2(1f, 1f);
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 one => new Vector3(1f, 1f, 1f);
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			a = 1f;
		}
	}

	public static class Mathf
	{
		public static float Clamp(float value, float min, float max)
		{
			return value < min ? min : value > max ? max : value;
		}

		// Halves round to the even integer, as Math.Round does.
		public static int RoundToInt(float f)
		{
			return (int)Math.Round(f);
		}

		public static float Sin(float f)
		{
			return (float)Math.Sin(f);
		}
	}

	public class RectOffset
	{
		public int left, right, top, bottom;

		public RectOffset(int left, int right, int top, int bottom)
		{
			this.left = left;
			this.right = right;
			this.top = top;
			this.bottom = bottom;
		}
	}

	public enum TextAnchor { UpperCenter, MiddleCenter }
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public class UnityEvent
	{
		private readonly List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener(UnityAction call)
		{
			listeners.Add(call);
		}

		public void Invoke()
		{
			foreach (var call in listeners.ToArray())
				call();
		}
	}
}

namespace UnityEngine.UI
{
	public class Button : MonoBehaviour
	{
		public class ButtonClickedEvent : Events.UnityEvent
		{
		}

		public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
	}

	public class Text : MonoBehaviour
	{
		public string text { get; set; }
	}

	public class Image : MonoBehaviour
	{
		public Color color { get; set; }
	}

	public abstract class HorizontalOrVerticalLayoutGroup : MonoBehaviour
	{
		public RectOffset padding { get; set; }
		public float spacing { get; set; }
		public TextAnchor childAlignment { get; set; }
		public bool childControlWidth { get; set; }
		public bool childControlHeight { get; set; }
		public bool childForceExpandWidth { get; set; }
		public bool childForceExpandHeight { get; set; }
	}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}

	public class LayoutElement : MonoBehaviour
	{
		public float minWidth { get; set; }
		public float minHeight { get; set; }
		public float preferredWidth { get; set; }
		public float preferredHeight { get; set; }
		public float flexibleWidth { get; set; }
		public float flexibleHeight { get; set; }
	}

	public class ContentSizeFitter : MonoBehaviour
	{
	}
}

namespace TMPro
{
	public enum TextAlignmentOptions { Left, Right }

	public class TMP_Text : UnityEngine.MonoBehaviour
	{
		public string text { get; set; }
		public float fontSize { get; set; } = 36f;
		public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
	}
}

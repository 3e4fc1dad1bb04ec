// Stand-in for the Unity engine's UI (UnityEngine.UI), its pointer events
// (UnityEngine.EventSystems) and Unity.Linq: the controls the search window and the studio menu
// use, and a dispatcher that sends clicks, hovers, scrolls and drags. Not the engine; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
	public class Canvas : MonoBehaviour { }
}

namespace UnityEngine.UI
{
	public class Text : MonoBehaviour
	{
		[SerializeField] private string m_Text = "";
		public string text { get => m_Text; set => m_Text = value ?? ""; }
		/// <summary>
		/// This has an empty body, because the stub has no layout. Unity marks the text's layout
		/// for a rebuild.
		/// </summary>
		public void SetLayoutDirty() { }
	}

	public class Button : MonoBehaviour, IPointerClickHandler
	{
		public class ButtonClickedEvent : UnityEvent { }

		[SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
		public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left) onClick.Invoke();
		}
	}

	public class Toggle : MonoBehaviour, IPointerClickHandler
	{
		[SerializeField] private bool m_IsOn;
		/// <summary>
		/// Setting isOn here sends no event, and the stub has no onValueChanged; Unity's Toggle
		/// sends onValueChanged when the value changes.
		/// </summary>
		public bool isOn { get => m_IsOn; set => m_IsOn = value; }

		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left) isOn = !isOn;
		}
	}

	public class InputField : MonoBehaviour
	{
		public class OnChangeEvent : UnityEvent<string> { }

		[SerializeField] private string m_Text = "";
		public Text textComponent;
		public OnChangeEvent onValueChanged = new OnChangeEvent();

		/// <summary>Setting it shows the text and tells the listeners, as typing does.</summary>
		public string text
		{
			get => m_Text;
			set
			{
				if (m_Text == (value ?? "")) return;
				m_Text = value ?? "";
				if (textComponent) textComponent.text = m_Text;
				onValueChanged.Invoke(m_Text);
			}
		}
	}

	public class Scrollbar : MonoBehaviour
	{
		public class ScrollEvent : UnityEvent<float> { }

		[SerializeField] private float m_Value;
		public ScrollEvent onValueChanged = new ScrollEvent();

		public float value
		{
			get => m_Value;
			set
			{
				value = Mathf.Clamp(value, 0, 1);
				if (m_Value == value) return;
				m_Value = value;
				onValueChanged.Invoke(value);
			}
		}
	}

	/// <summary>Vertical scrolling: content.localPosition.y runs from 0 (top) to content height less
	/// viewport height; the vertical scrollbar follows it (1 = top) and moves it.</summary>
	public class ScrollRect : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
	{
		public RectTransform content, viewport;
		public Scrollbar verticalScrollbar;
		public float scrollSensitivity = 1;
		[NonSerialized] private bool moving, listening;

		private float Range => Math.Max(0, content.rect.height - (viewport ? viewport : (RectTransform)transform).rect.height);

		private void OnEnable()
		{
			if (listening || !verticalScrollbar) return;
			listening = true;
			verticalScrollbar.onValueChanged.AddListener(v => Move((1 - v) * Range));
		}

		private void Move(float y)
		{
			if (moving) return;
			moving = true;
			y = Mathf.Clamp(y, 0, Range);
			content.localPosition = new Vector3(content.localPosition.x, y, content.localPosition.z);
			if (verticalScrollbar) verticalScrollbar.value = Range > 0 ? 1 - y / Range : 1;
			moving = false;
		}

		public void OnBeginDrag(PointerEventData eventData) { }
		/// <summary>
		/// Any pointer button drags here, and the content jumps straight to its new place with no
		/// elasticity or inertia. Unity's ScrollRect drags only with the left button.
		/// </summary>
		public void OnDrag(PointerEventData eventData) => Move(content.localPosition.y + eventData.delta.y);
		public void OnEndDrag(PointerEventData eventData) { }
		public void OnScroll(PointerEventData eventData) => Move(content.localPosition.y - eventData.scrollDelta.y * scrollSensitivity);
	}

	public class LayoutElement : MonoBehaviour
	{
		public float minHeight, preferredHeight;
	}

	public class CanvasScaler : MonoBehaviour
	{
		public Vector2 referenceResolution = new Vector2(800, 600);
	}

	public static class LayoutRebuilder
	{
		/// <summary>Nothing to do: the stand-in has no automatic layout.</summary>
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
	}
}

namespace UnityEngine.EventSystems
{
	public interface IEventSystemHandler { }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

	public class BaseEventData { }

	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left, Right, Middle }
		public InputButton button;
		public Vector2 delta, scrollDelta;
	}

	public enum EventTriggerType { PointerEnter, PointerExit, PointerClick }

	public class EventTrigger : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public class TriggerEvent : UnityEvent<BaseEventData> { }

		public class Entry
		{
			public EventTriggerType eventID = EventTriggerType.PointerClick;
			public TriggerEvent callback = new TriggerEvent();
		}

		public List<Entry> triggers = new List<Entry>();

		private void Run(EventTriggerType id, BaseEventData data)
		{
			foreach (var e in triggers.Where(e => e.eventID == id).ToList()) e.callback.Invoke(data);
		}

		public void OnPointerClick(PointerEventData eventData) => Run(EventTriggerType.PointerClick, eventData);
		public void OnPointerEnter(PointerEventData eventData) => Run(EventTriggerType.PointerEnter, eventData);
		public void OnPointerExit(PointerEventData eventData) => Run(EventTriggerType.PointerExit, eventData);
	}

	/// <summary>The pointer, for the host program and the tests: click, enter and exit go to every
	/// handler on the target (a click to the nearest object up that takes clicks), scroll and drag to
	/// the nearest handler up the hierarchy. Not the engine's EventSystem component.</summary>
	public static class EventSystem
	{
		private static GameObject Up<T>(GameObject go)
		{
			for (var t = go.transform; t != null; t = t.parent)
				if (t.gameObject.GetComponents<T>().Any(h => ((MonoBehaviour)(object)h).enabledNow)) return t.gameObject;
			return null;
		}

		private static void Send<T>(GameObject go, Action<T> call)
		{
			if (go) foreach (var h in go.GetComponents<T>().Where(h => ((MonoBehaviour)(object)h).enabledNow)) call(h);
		}

		public static void Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
			=> Send<IPointerClickHandler>(Up<IPointerClickHandler>(go), h => h.OnPointerClick(new PointerEventData { button = button }));

		public static void Enter(GameObject go) => Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(new PointerEventData()));
		public static void Exit(GameObject go) => Send<IPointerExitHandler>(go, h => h.OnPointerExit(new PointerEventData()));

		/// <summary>Steps down the list for a positive amount.</summary>
		public static void Scroll(GameObject go, float amount)
			=> Send<IScrollHandler>(Up<IScrollHandler>(go), h => h.OnScroll(new PointerEventData { scrollDelta = new Vector2(0, -amount) }));

		/// <summary>Begin, drag, then release: the release clicks when the pressed object is the dragged one.</summary>
		public static void Drag(GameObject go, Vector2 delta, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
		{
			var target = Up<IDragHandler>(go);
			var data = new PointerEventData { button = button, delta = delta };
			Send<IBeginDragHandler>(target, h => h.OnBeginDrag(data));
			Send<IDragHandler>(target, h => h.OnDrag(data));
			if (target && Up<IPointerClickHandler>(go) == target) Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
			Send<IEndDragHandler>(target, h => h.OnEndDrag(data));
		}
	}
}

namespace Unity.Linq
{
	using UnityEngine;

	public static class GameObjectExtensions
	{
		public static IEnumerable<GameObject> DescendantsAndSelf(this GameObject origin)
			=> new[] { origin }.Concat(origin.transform.children.SelectMany(c => c.gameObject.DescendantsAndSelf()));

		public static IEnumerable<T> OfComponent<T>(this IEnumerable<GameObject> source) where T : Component
			=> source.Select(g => g.GetComponent<T>()).Where(c => c != null);
	}
}

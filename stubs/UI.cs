/*
 * Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and
 * TextMeshPro (TMPro): texts that hold a string, and the drag of a pointer. Nothing is drawn.
 */
namespace UnityEngine.UI
{
	public class Text : MonoBehaviour
	{
		public string text;
	}
}

namespace TMPro
{
	public class TMP_Text : UnityEngine.MonoBehaviour
	{
		public string text;
	}
}

namespace UnityEngine.EventSystems
{
	/// <summary>delta: how far the pointer moved, in screen units, y up.</summary>
	public class PointerEventData
	{
		public Vector2 delta { get; set; }
	}

	public interface IBeginDragHandler
	{
		void OnBeginDrag(PointerEventData eventData);
	}

	public interface IDragHandler
	{
		void OnDrag(PointerEventData eventData);
	}
}

using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Moves the window by the pointer's movement each drag event, in world units.
/// </summary>
public class DraggableWindow : MonoBehaviour, IDragHandler
{
    private RectTransform rect;

    // Start is called before the first frame update
    void Start()
    {
        rect = GetComponent<RectTransform>();
    }

    public void OnDrag(PointerEventData eventData) {
        // Adding the delta keeps the window's offset from the cursor where the drag began.
        rect.position += (Vector3)eventData.delta;
    }
}

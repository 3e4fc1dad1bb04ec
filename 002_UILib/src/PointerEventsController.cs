using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Forwards pointer enter/exit to inspector-assignable events; listeners can also be added at
/// runtime.
/// </summary>
public class PointerEventsController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public UnityEvent onPointerEnter;
    public UnityEvent onPointerExit;

    /// Called when a pointer enters the bounds of this GameObject
    public void OnPointerEnter(PointerEventData eventData)
    {
        onPointerEnter?.Invoke();
    }

    /// Called when a pointer exits the bounds of this GameObject
    public void OnPointerExit(PointerEventData eventData)
    {
        onPointerExit?.Invoke();
    }
}

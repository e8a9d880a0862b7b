/*
 * Forwards pointer enter and exit on a UI element to the Show and Hide callbacks. The hovered flag
 * makes Hide fire only after a Show, including when the object is disabled mid-hover.
 */
namespace ValheimAdminTool;

using System;
using UnityEngine;
using UnityEngine.EventSystems;

internal sealed class AdminTooltipHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Action Show, Hide;
    private bool hovered;

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
        Show?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData) => ClearHover();

    private void OnDisable() => ClearHover();

    private void ClearHover()
    {
        if (!hovered)
            return;
        hovered = false;
        Hide?.Invoke();
    }
}

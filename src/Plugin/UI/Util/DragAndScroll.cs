/*
 * Turns pointer drag and scroll events on this object's RectTransform into C# events, with
 * positions measured from the rect's center. A drag records its start point on begin, and each
 * later drag step reports the offset from that start, not a per-frame delta.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Worldhalla.Plugin.Core;

namespace Worldhalla.Plugin.UI.Util
{
    public sealed class DragAndScroll : MonoBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler
    {
        public event System.Action DragStarted;

        /// <summary> Screen space drag delta, local to this rect. </summary>
        public event System.Action<Vector2> Dragged;

        /// <summary> Screen space pointer position, local to this rect, and the scroll delta. </summary>
        public event System.Action<Vector2, float> Scrolled;

        private Vector2 dragStart;

        public void OnBeginDrag(PointerEventData eventData)
        {
            // DragStarted fires only when the press point can be mapped onto the rect's plane.
            if (!ToLocal(eventData.pressPosition, eventData.pressEventCamera, out dragStart))
                return;

            DragStarted?.Invoke();
        }

        public void OnDrag(PointerEventData eventData)
        {
            // The press camera is used for every drag step, so each step is converted the same way
            // as the start point.
            if (ToLocal(eventData.position, eventData.pressEventCamera, out var local))
                Dragged?.Invoke(local - dragStart);
        }

        public void OnScroll(PointerEventData eventData)
        {
            // A scroll has no press, so the camera of the entered object is used instead.
            if (ToLocal(eventData.position, eventData.enterEventCamera, out var local))
                Scrolled?.Invoke(local, eventData.scrollDelta.y);
        }

        private bool ToLocal(Vector2 screen, Camera camera, out Vector2 local)
        {
            var rect = (RectTransform)transform;
            // The out value is shifted by the center even when the mapping fails; callers check
            // the returned flag first.
            var result = RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, camera, out local);

            // Relative to the rect's center.
            local -= rect.rect.center;
            return result;
        }
    }
}

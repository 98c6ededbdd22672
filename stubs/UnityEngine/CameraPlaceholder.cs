// Stand-in placeholder for UnityEngine.Camera, only so that the UI stand-in (UI.cs: Canvas.worldCamera,
// RectTransformUtility, PointerEventData cameras) compiles on the `ui` branch. The real Camera stand-in is
// written on the `render` branch: delete this file when merging it.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
    }
}

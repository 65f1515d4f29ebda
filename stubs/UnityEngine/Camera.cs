// Stand-in for the Unity engine's perspective Camera: main, cullingMask and the rays through the viewport
// and the screen.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float fieldOfView = 60, nearClipPlane = .3f;

        /// <summary>The first enabled camera of the scene.</summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None) is { Length: > 0 } all
            ? System.Array.Find(all, c => c.isActiveAndEnabled) : null;

        /// <summary>A ray from the near plane through a viewport point, (0, 0) at the bottom left and (1, 1) at the top right.</summary>
        public Ray ViewportPointToRay(Vector3 point)
        {
            float tan = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            Vector3 local = new Vector3((2 * point.x - 1) * tan * aspect, (2 * point.y - 1) * tan, 1);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        public Ray ScreenPointToRay(Vector3 position) =>
            ViewportPointToRay(new Vector3(position.x / Screen.width, position.y / Screen.height));
    }
}

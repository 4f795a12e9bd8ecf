/*
 * Moves the main camera to a point's x and y while keeping its own depth, and converts screen
 * points to world points through that camera.
 */
using UnityEngine;

namespace GalraVik.CloudMeadow.Camera
{
    public static class NewCamera
    {
        public static void SetCameraPosition(Vector3 position)
        {
            var eye = UnityEngine.Camera.main.transform;
            eye.position = new Vector3(position.x, position.y, eye.position.z);
        }

        public static Vector3 ScreenToWorldPoint(Vector3 screenPoint)
        {
            return UnityEngine.Camera.main.ScreenToWorldPoint(screenPoint);
        }
    }
}

// Stand-in for the Unity engine (not the engine): nothing is drawn or played. Sprites, textures,
// atlases and clips are blank; a camera maps a 1920x1080 screen onto an orthographic view of size 5.
using System.Linq;

namespace UnityEngine
{
    public class Sprite : Object
    {
    }

    public class Texture2D : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public sealed class Canvas : Behaviour
    {
    }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        /// <summary>A sprite is one unit wide and high, times the scale.</summary>
        public Bounds bounds => new Bounds(transform.position, transform.localScale);
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public void Play()
        {
            Debug.Log("Playing " + clip.name);
        }
    }

    public sealed class Camera : Behaviour
    {
        private const float Width = 1920.0f;
        private const float Height = 1080.0f;
        private const float UnitsPerPixel = 2 * 5.0f / Height;

        /// <summary>The first active camera tagged MainCamera.</summary>
        public static Camera main
            => FindObjectsOfType(typeof(Camera)).Cast<Camera>().FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));

        public Vector3 ScreenToWorldPoint(Vector3 point)
        {
            var eye = transform.position;
            return new Vector3(eye.x + (point.x - Width / 2) * UnitsPerPixel,
                               eye.y + (point.y - Height / 2) * UnitsPerPixel, eye.z + point.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            var eye = transform.position;
            return new Vector3((point.x - eye.x) / UnitsPerPixel + Width / 2,
                               (point.y - eye.y) / UnitsPerPixel + Height / 2, point.z - eye.z);
        }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
    }
}

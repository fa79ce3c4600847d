using REPOCinema.Core;
using UnityEngine;

namespace REPOCinema
{
    /// <summary>
    /// The television in the world: a 16:9 screen in a dark frame, a status line and the TV's own
    /// sound. The object's origin stands on the floor and the screen faces local -z.
    /// </summary>
    public class CinemaWorldObject : MonoBehaviour
    {
        private const float ScreenBottom = 0.5f;   // metres from the floor to the screen's lower edge
        private const float Frame = 0.08f;         // frame border around the screen

        public Renderer Screen { get; private set; }
        public TextMesh StatusText { get; private set; }
        public AudioSource Audio { get; private set; }
        private Transform _frame;
        private Material _screenMat;

        public static CinemaWorldObject Create(Vector3 pos, float yaw, float inches)
        {
            // The name prefix keeps the plugin's own objects out of the light dimming.
            var go = new GameObject("REPOCinema_TV");
            DontDestroyOnLoad(go);
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            var tv = go.AddComponent<CinemaWorldObject>();

            var frame = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(frame.GetComponent<Collider>());
            frame.transform.SetParent(go.transform, false);
            frame.GetComponent<Renderer>().material = new Material(Shader.Find("Standard")) { color = new Color(0.05f, 0.05f, 0.06f) };
            tv._frame = frame.transform;

            // A Quad faces -z, so with no local rotation it faces the same way as the TV.
            var screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(screen.GetComponent<Collider>());
            screen.transform.SetParent(go.transform, false);
            tv._screenMat = new Material(Shader.Find("Unlit/Texture")) { color = Color.black };
            tv.Screen = screen.GetComponent<Renderer>();
            tv.Screen.material = tv._screenMat;
            tv.Screen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var text = new GameObject("REPOCinema_TVStatus");
            text.transform.SetParent(go.transform, false);
            tv.StatusText = text.AddComponent<TextMesh>();
            tv.StatusText.anchor = TextAnchor.MiddleCenter;
            tv.StatusText.alignment = TextAlignment.Center;
            tv.StatusText.fontSize = 64;
            tv.StatusText.color = Color.white;

            tv.Audio = go.AddComponent<AudioSource>();
            tv.Audio.playOnAwake = false;
            tv.Audio.spatialBlend = 1f;
            go.AddComponent<GainFilter>();

            tv.Layout(inches);
            return tv;
        }

        /// <summary>Sizes the screen to a diagonal in inches (24 to 600), keeping its lower edge.</summary>
        public void Layout(float inches)
        {
            float d = Mathf.Clamp(inches, CinemaState.MinInches, CinemaState.MaxInches) * 0.0254f;
            // 16:9 diagonal: width = d * 16 / sqrt(337), height = d * 9 / sqrt(337).
            float w = d * 16f / 18.3576f, h = d * 9f / 18.3576f;
            var centre = new Vector3(0f, ScreenBottom + h / 2f, 0f);
            Screen.transform.localPosition = centre + new Vector3(0f, 0f, -0.01f);
            Screen.transform.localScale = new Vector3(w, h, 1f);
            _frame.localPosition = centre + new Vector3(0f, 0f, 0.05f);
            _frame.localScale = new Vector3(w + Frame * 2f, h + Frame * 2f, 0.1f);
            // The status line lies just in front of the screen and grows with it.
            StatusText.transform.localPosition = centre + new Vector3(0f, 0f, -0.02f);
            StatusText.characterSize = 0.004f * w;
        }

        /// <summary>Shows a texture on the screen; null shows a black screen.</summary>
        public void SetVideo(Texture texture)
        {
            _screenMat.mainTexture = texture;
            _screenMat.color = texture != null ? Color.white : Color.black;
        }

        /// <summary>Extra gain for volumes above 100%, which an AudioSource cannot reach.</summary>
        public static class CinemaGain
        {
            public static float Gain = 1f;

            public static void Apply(float[] data, float boost)
            {
                float g = Gain * boost;
                for (int i = 0; i < data.Length; i++) data[i] *= g;
            }
        }

        /// <summary>Applies the gain to the TV's own sound (file playback).</summary>
        private sealed class GainFilter : MonoBehaviour
        {
            private void OnAudioFilterRead(float[] data, int channels) => CinemaGain.Apply(data, 1f);
        }
    }
}

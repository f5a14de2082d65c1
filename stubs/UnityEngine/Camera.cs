// Stand-in for Unity's Camera, RenderTexture and Graphics written for this build: nothing is drawn; the camera
// keeps its settings and maps screen points to the world by its transform and projection, render textures keep
// their size and a pool of temporaries. Each frame the enabled cameras send their render messages.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        float? m_Aspect;

        [field: SerializeField] public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        [field: SerializeField] public Color backgroundColor { get; set; } = Color.black;
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public float depth { get; set; }
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }

        /// <summary>Takes the other camera's settings, place and layer.</summary>
        public void CopyFrom(Camera other)
        {
            SerializedCopy.CopyFields(other, this, new Dictionary<object, object>());
            m_Aspect = other.m_Aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        public void Render() { if (targetTexture) targetTexture.Create(); }

        // A frame's render of an enabled camera: the renderers it sees get OnWillRenderObject, then the scripts on
        // the camera get its image through OnRenderImage(source, destination).
        internal void RenderFrame()
        {
            foreach (var r in FindObjectsOfType<Renderer>())
                if (r.enabled && (cullingMask & 1 << r.gameObject.layer) != 0) r.gameObject.SendMessage("OnWillRenderObject", SendMessageOptions.DontRequireReceiver);
            var source = RenderTexture.GetTemporary(pixelWidth, pixelHeight);
            Render();
            var args = new object[] { source, targetTexture };
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                var m = mb.isActiveAndEnabled ? mb.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(RenderTexture), typeof(RenderTexture) }, null) : null;
                try { m?.Invoke(mb, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            RenderTexture.ReleaseTemporary(source);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var r = pixelRect;
            float vx = (position.x - r.x) / r.width * 2 - 1, vy = (position.y - r.y) / r.height * 2 - 1;
            float half = orthographic ? orthographicSize : position.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return transform.position + transform.rotation * new Vector3(vx * half * aspect, vy * half, position.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            var near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(near, orthographic ? transform.forward : near - transform.position);
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public static RenderTexture active { get; set; }

        public bool Create() => m_Created = true;
        public bool IsCreated() => m_Created;
        public void DiscardContents(bool discardColor, bool discardDepth) { }

        /// <summary>Hands out a released texture of the same size and format, or a new one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = s_Pool.FirstOrDefault(t => t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (rt == null) return new RenderTexture(width, height, depthBuffer, format);
            s_Pool.Remove(rt);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !s_Pool.Contains(temp)) s_Pool.Add(temp); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
    }
}

// Stand-in for the Unity engine's built-in components (renderers, animator, camera, colliders and
// the physics raycast, audio, particles, canvas groups): they keep the state the scripts set and
// read back; nothing is drawn, simulated or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; } = new Material();
        public Material sharedMaterial { get => material; set => material = value; }
        /// <summary>
        /// The getter builds a new one-element array on each call, and the setter keeps only the
        /// first element (null for an empty array), where Unity keeps one material per submesh.
        /// </summary>
        public Material[] materials { get => new[] { material }; set => material = value.FirstOrDefault(); }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        /// <summary>
        /// True whenever the renderer is enabled and active, unlike Unity, where it is true only
        /// while some camera actually renders the object.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// This is a fixed one-unit box at the position, where Unity takes the bounds from the mesh
        /// or sprite.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }

    public class MaterialPropertyBlock
    {
        public void SetColor(string name, Color c) { }
        public void SetFloat(string name, float v) { }
        public void SetTexture(string name, Texture t) { }
        public void Clear() { }
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public SpriteDrawMode drawMode { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int i, Vector3 p) { }
    }

    public struct AnimatorStateInfo
    {
        internal int hash;
        internal float time;
        public bool IsName(string name) => Animator.StringToHash(name) == hash;
        public int shortNameHash => hash;
        public float normalizedTime => time;
        public float length => 1f;
    }

    /// <summary>Keeps parameters and the last state played; no state machine runs.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        private int _state;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isInitialized => true;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public static int StringToHash(string name)
        {
            // This is a running hash with multiplier 31, starting from 23, over the characters, so
            // its values differ from the engine's, and only hashes made here match each other.
            unchecked { int h = 23; foreach (var ch in name ?? "") h = h * 31 + ch; return h; }
        }
        public void SetTrigger(string n) => _params[StringToHash(n)] = true;
        public void SetTrigger(int id) => _params[id] = true;
        public void ResetTrigger(string n) => _params.Remove(StringToHash(n));
        public void ResetTrigger(int id) => _params.Remove(id);
        public void SetBool(string n, bool v) => _params[StringToHash(n)] = v;
        public void SetBool(int id, bool v) => _params[id] = v;
        public bool GetBool(string n) => _params.TryGetValue(StringToHash(n), out var v) && v is bool b && b;
        public bool GetBool(int id) => _params.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(string n, float v) => _params[StringToHash(n)] = v;
        public void SetFloat(int id, float v) => _params[id] = v;
        public float GetFloat(string n) => _params.TryGetValue(StringToHash(n), out var v) && v is float f ? f : 0f;
        public void SetInteger(string n, int v) => _params[StringToHash(n)] = v;
        public void SetInteger(int id, int v) => _params[id] = v;
        public int GetInteger(string n) => _params.TryGetValue(StringToHash(n), out var v) && v is int i ? i : 0;
        public void Play(string stateName) => _state = StringToHash(stateName);
        public void Play(string stateName, int layer) => Play(stateName);
        public void Play(string stateName, int layer, float normalizedTime) => Play(stateName);
        public void Play(int stateHash) => _state = stateHash;
        public void Play(int stateHash, int layer) => _state = stateHash;
        public void Play(int stateHash, int layer, float normalizedTime) => _state = stateHash;
        public void CrossFade(string stateName, float duration) => Play(stateName);
        public void CrossFade(int stateHash, float duration) => Play(stateHash);
        public void CrossFadeInFixedTime(string stateName, float duration) => Play(stateName);
        public void Rebind() { _params.Clear(); _state = 0; }
        public void Update(float deltaTime) { }
        /// <summary>
        /// The layer is ignored and normalizedTime is always 1, so a state reads as finished as
        /// soon as it is played.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { hash = _state, time = 1f };
        /// <summary>
        /// Always true, where Unity gives false for a state the controller lacks.
        /// </summary>
        public bool HasState(int layer, int stateId) => true;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class Animation : Behaviour
    {
        public AnimationClip clip { get; set; }
        public bool isPlaying => false;
        public bool Play() => true;
        public bool Play(string name) => true;
        public void Stop() { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>A camera at its transform; screen points are world x/y (one unit a pixel). The host's
    /// click on an object with a collider aims the pointer at it: ScreenPointToRay then carries that collider.</summary>
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                var all = FindAll<Camera>(false).Where(c => c.enabled).ToList();
                // Unity gives null when no enabled camera is tagged MainCamera; this stub falls
                // back to the first enabled camera.
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => (float)Screen.width / Screen.height;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = ~0;
        public float depth { get; set; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        public Ray ScreenPointToRay(Vector3 pos)
        {
            var ray = new Ray(new Vector3(pos.x, pos.y, transform.position.z), Vector3.forward);
            var p = InputSystem.InputState.PointerTarget;
            if (p != null && (Vector2)InputSystem.InputState.PointerPosition == (Vector2)pos) ray.target = p;
            return ray;
        }
        public Vector3 WorldToScreenPoint(Vector3 p) => p;
        public Vector3 ScreenToWorldPoint(Vector3 p) => p;
        public Vector3 WorldToViewportPoint(Vector3 p) => new Vector3(p.x / Screen.width, p.y / Screen.height, p.z);
        public Vector3 ViewportToWorldPoint(Vector3 p) => new Vector3(p.x * Screen.width, p.y * Screen.height, p.z);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~0;
        /// <summary>Hits the collider the pointer was aimed at (see Camera.ScreenPointToRay), if it is live and on a layer in the mask.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hit = default;
            // The ray's origin, direction and maxDistance are ignored: only the collider that
            // ScreenPointToRay stored on the ray can be hit, at distance 0 and at that collider's
            // position.
            var c = ray.target;
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) return false;
            hit = new RaycastHit { collider = c, point = c.transform.position, distance = 0f };
            return true;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(ray, out _, maxDistance, layerMask);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Raycast(ray, out var h, maxDistance, layerMask) ? new[] { h } : Array.Empty<RaycastHit>();
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    /// <summary>Keeps the clip, volume and play state; no sound is made.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public AudioClip LastOneShot { get; private set; }
        /// <summary>
        /// isPlaying then stays true until Stop or Pause, since no clip ever ends here.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip c) => LastOneShot = c;
        public void PlayOneShot(AudioClip c, float volumeScale) => LastOneShot = c;
    }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            public Color startColor { get; set; }
            public float duration => 1f;
            public float startLifetime { get; set; }
            public float simulationSpeed { get; set; }
        }
        /// <summary>
        /// Each read gives a fresh default struct, so values set through it are lost, while Unity's
        /// module writes through to its particle system.
        /// </summary>
        public MainModule main => default;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren) => isPlaying = false;
        public void Clear() { }
        public void Emit(int count) { }
    }

    public class CanvasGroup : Behaviour
    {
        [SerializeField] private float _alpha = 1f;
        [SerializeField] private bool _interactable = true;
        [SerializeField] private bool _blocksRaycasts = true;
        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool interactable { get => _interactable; set => _interactable = value; }
        public bool blocksRaycasts { get => _blocksRaycasts; set => _blocksRaycasts = value; }
        public bool ignoreParentGroups { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float planeDistance { get; set; } = 100f;
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;
        public bool isRootCanvas => rootCanvas == this;
        public static void ForceUpdateCanvases() { }
    }
}

// Stand-in for Unity UI's event system (UnityEngine.EventSystems): UIBehaviour, the scene's
// EventSystem, the pointer event data and the pointer handler interfaces the scripts implement.
// There is no input module or raycaster: the host aims its clicks, says which UI object the pointer
// is over (EventSystem.PointerOverUI) and calls the handlers itself.
namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components.</summary>
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem() { EngineLoop.Resetting += () => PointerOverUI = null; }

        /// <summary>The first enabled EventSystem among the active scene objects, or null.</summary>
        public static EventSystem current
        {
            get
            {
                foreach (var e in FindAll<EventSystem>(false))
                    if (e.enabled) return e;
                return null;
            }
        }

        /// <summary>Host hook: the UI object the host's last click or tap aimed at; null when it aimed
        /// at no UI object (a world object or empty space).</summary>
        public static GameObject PointerOverUI { get; set; }

        public bool IsPointerOverGameObject() => PointerOverUI != null && PointerOverUI.activeInHierarchy;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    /// <summary>The host fills it for its clicks.</summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public GameObject pointerPress { get; set; }
        public int clickCount { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}

using UnityEngine;

namespace ProjectDual.Backend
{
    /// <summary>
    /// The player's data (profile, collection, decks, stats), loaded after sign-in and kept in
    /// Firestore under users/{uid}. An AppRoot child service.
    /// </summary>
    public class UserDataManager : MonoBehaviour
    {
        public static UserDataManager Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
    }
}

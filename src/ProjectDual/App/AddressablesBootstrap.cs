using System.Collections;
using UnityEngine;

namespace ProjectDual.App
{
    /// <summary>
    /// First boot step (AppRoot.BootFlowCo). The game's content is read through Resources, so
    /// there is no remote catalogue to fetch and the step completes on the next frame.
    /// </summary>
    public class AddressablesBootstrap : MonoBehaviour
    {
        public bool IsInitialized { get; private set; }

        public IEnumerator InitializeCo()
        {
            if (IsInitialized) yield break;
            yield return null;
            IsInitialized = true;
            Debug.Log("[AddressablesBootstrap] Initialized");
        }
    }
}

using Fusion;

namespace ProjectDual.InGameNet
{
    /// <summary>
    /// Simulation context checks for networked game code.
    /// </summary>
    public static class SimCtx
    {
        /// <summary>
        /// Opens an authority-side step of the given behaviour: true when this peer holds its
        /// state authority and may change the match state, false when the step must be skipped.
        /// </summary>
        public static bool BeginAuthority(NetworkBehaviour behaviour)
        {
            return behaviour != null && behaviour.HasStateAuthority;
        }
    }
}

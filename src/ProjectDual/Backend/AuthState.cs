/*
 * Sign-in progress states, with anonymous and email sign-in kept apart.
 */
namespace ProjectDual.Backend
{
    public enum AuthState
    {
        NotInitialized,
        SignedOut,
        SigningIn,
        SignedInAnonymous,
        SignedInEmail,
        Error,
    }
}

// Stand-in for the Firebase core SDK (namespace Firebase): FirebaseApp with its dependency check,
// DependencyStatus and FirebaseException. Also holds the data folder that every Firebase stand-in
// keeps its files in (the engine's Application.persistentDataPath).
using System;
using System.Threading.Tasks;

namespace Firebase
{
    public enum DependencyStatus
    {
        Available
    }

    public sealed class FirebaseApp
    {
        private FirebaseApp() { }

        public static FirebaseApp DefaultInstance { get; } = new FirebaseApp();

        // Nothing to install locally: the stand-ins are always there.
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
    }

    public class FirebaseException : Exception
    {
        public FirebaseException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }

        public int ErrorCode { get; }
    }

    internal static class FirebaseData
    {
        internal static string Folder => UnityEngine.Application.persistentDataPath;

        // Status codes (the common RPC numbering) used for errors outside Auth.
        internal const int InvalidArgument = 3, NotFound = 5, Unauthenticated = 16;
    }
}

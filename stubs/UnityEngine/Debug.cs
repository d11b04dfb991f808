// Stands in for Unity's Debug log: a warning goes to standard error.
namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
    }
}

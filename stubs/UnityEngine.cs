// Stand-in for the Unity engine, which is not rebuilt here: only the one call SourceControl makes,
// writing the message to standard error instead of the editor's console.
namespace UnityEngine
{
	public static class Debug
	{
		public static void LogWarning(object message)
		{
			System.Console.Error.WriteLine(message);
		}
	}
}

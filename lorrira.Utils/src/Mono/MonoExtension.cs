namespace lorrira.Utils.Mono;

public static class MonoExtension
{
	/// <summary>True when the program runs on the Mono runtime.</summary>
	public static bool IsRunningOnMono { get; } = Type.GetType("Mono.Runtime") != null;
}

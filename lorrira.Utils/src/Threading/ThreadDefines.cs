namespace lorrira.Utils.Threading;

public static class ThreadDefines
{
	/// <summary>Number of worker threads a parallel step starts: one per processor.</summary>
	public static int ThreadCount => Environment.ProcessorCount;
}

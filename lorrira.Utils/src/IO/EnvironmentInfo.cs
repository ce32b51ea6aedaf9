using System.Diagnostics;
using System.Runtime.InteropServices;

namespace lorrira.Utils.IO;

/// <summary>
/// Facts about the machine, sent along with an upload.
/// </summary>
public static class EnvironmentInfo
{
	public static int ProcessorCount => Environment.ProcessorCount;

	/// <summary>Physical memory available to the process, in bytes.</summary>
	public static long TotalPhysicalMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

	/// <summary>Virtual memory of the running process, in bytes.</summary>
	public static long TotalVirtualMemory
	{
		get
		{
			using Process process = Process.GetCurrentProcess();
			return process.VirtualMemorySize64;
		}
	}

	public static string ProcessorArchitecture => RuntimeInformation.OSArchitecture.ToString();

	public static string OSFullName => RuntimeInformation.OSDescription;

	public static string OSVersion => Environment.OSVersion.VersionString;
}

namespace lorrira.Utils.IO;

public static class FileExtension
{
	/// <summary>Extension added to a file's name for its backup copy.</summary>
	public const string BackupExtension = ".bak";

	/// <summary>
	/// Copies an existing file to "name.bak" (replacing an older backup) before it is overwritten
	/// and returns the backup's path; returns null and does nothing when the file does not exist.
	/// </summary>
	public static string? BackupFile(this string fileName)
	{
		if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
			return null;
		string backupFileName = fileName + BackupExtension;
		File.Copy(fileName, backupFileName, true);
		return backupFileName;
	}

	/// <summary>
	/// True if fileName can be created or opened for reading and writing. A file created by the
	/// test is deleted again; an existing file is left unchanged.
	/// </summary>
	public static bool IsWriteReadable(string fileName)
	{
		bool existed = File.Exists(fileName);
		try
		{
			using (new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
			}
			if (!existed)
				File.Delete(fileName);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>Path of a new, not yet existing file with the given extension (e.g. ".jpg") in the temp folder.</summary>
	public static string GetTempFile(string extension)
	{
		return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
	}

	/// <summary>
	/// Splits a file into parts of at most maxPartSize bytes, named "fileName_0" to
	/// "fileName_n-1", and returns the number of parts; the file itself is kept. An empty file
	/// gives one empty part.
	/// </summary>
	public static int SplitFile(this string fileName, int maxPartSize)
	{
		byte[] buffer = new byte[Math.Min(maxPartSize, 1024 * 1024)];
		using FileStream input = File.OpenRead(fileName);
		int part = 0;
		do
		{
			using FileStream output = File.Create(fileName + "_" + part);
			long written = 0;
			while (written < maxPartSize)
			{
				int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, maxPartSize - written));
				if (read == 0)
					break;
				output.Write(buffer, 0, read);
				written += read;
			}
			part++;
		}
		while (input.Position < input.Length);
		return part;
	}
}

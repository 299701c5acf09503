/*
 * Wraps one stream as a single-entry zip archive in memory and reverses it; both results are fresh
 * MemoryStreams rewound to position zero, and the input streams stay open for the caller.
 */
using System.IO.Compression;

namespace Misadex.IntegrationHub.Models;

/// <summary>
/// In-memory zipping and unzipping of a single stream.
/// </summary>
public static class StreamCompression
{
	public static async Task<Stream> ZipStream(string fileName, Stream inputStream)
	{
		var memoryStream = new MemoryStream();
		// leaveOpen keeps memoryStream usable after the archive is disposed, which is when the
		// zip's central directory gets written.
		using (var zip = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
		{
			var entry = zip.CreateEntry(Path.GetFileName(fileName));
			var entryStream = entry.Open();
			try {
				await inputStream.CopyToAsync(entryStream);
			} finally {
				await entryStream.DisposeAsync();
			}
		}
		memoryStream.Seek(0, SeekOrigin.Begin);
		return memoryStream;
	}

	public static async Task<(string, Stream)> UnzipStream(Stream zipStream)
	{
		using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);
		// Archives with zero or several entries are rejected, so the result always stands for
		// exactly one file.
		if (archive.Entries.Count != 1)
			throw new InvalidOperationException("The zip-file must contain exactly one entry.");

		var entry = archive.Entries[0];
		var entryStream = entry.Open();
		try {
			var outputStream = new MemoryStream();
			await entryStream.CopyToAsync(outputStream);
			outputStream.Seek(0, SeekOrigin.Begin);
			return (entry.Name, outputStream);
		} finally {
			await entryStream.DisposeAsync();
		}
	}
}

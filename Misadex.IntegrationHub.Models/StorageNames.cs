using System.Globalization;

namespace Misadex.IntegrationHub.Models;

public static class StorageNames
{
	/// <summary>
	/// Stored name for an upload: the original file name plus a run marker and entropy - so uploads don't clobber each other and are traceable. The original name is sent where it is needed.
	/// </summary>
	public static string Unique(string fileName, DateTime utcNow)
	{
		// Any directory part is dropped, so the result is a bare file name.
		string name = Path.GetFileName(fileName);
		string stamp = utcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture);
		// Eight hex characters keep names distinct when two uploads share the same millisecond
		// stamp.
		string entropy = Guid.NewGuid().ToString("N")[..8];
		// Example: "in/report.csv" at 2:03:04.005 gives "report_YYYYMMDD-020304005_a1b2c3d4.csv",
		// with the date filled in.
		return $"{Path.GetFileNameWithoutExtension(name)}_{stamp}_{entropy}{Path.GetExtension(name)}";
	}
}

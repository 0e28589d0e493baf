using System.IO;

namespace Calvomex.ModManager.Services.Diagnostics;

// The downloaded package is not the one the catalog describes; classified as PACKAGE_MISMATCH
public class PackageSizeMismatchException : IOException
{
	/// <summary>
	/// Derives from IOException, so Classify checks it before its generic IOException branch.
	/// </summary>
	public PackageSizeMismatchException(string message) : base(message)
	{
	}
}

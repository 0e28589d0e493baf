using System.IO;

namespace Calvomex.ModManager.Services.Diagnostics;

// A distinct type so it is classified as NET_INCOMPLETE
public class DownloadIncompleteException : IOException
{
	/// <summary>
	/// Derives from IOException, so Classify checks it before its generic IOException branch.
	/// </summary>
	public DownloadIncompleteException(string message) : base(message)
	{
	}
}

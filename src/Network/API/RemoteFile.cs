/*
 * Copies size, hash and download URL out of a parsed JSON object; a missing key or a value of
 * another type throws during construction.
 */
using LauncherLoaderWinForms.Util;

namespace LauncherLoaderWinForms.Network.API
{
	public class RemoteFile
	{
		public long Size { get; }
		public string Hash { get; }
		public string Url { get; }

		public RemoteFile(LinkedDictionary<string, object> json)
		{
			Size = (long) json["size"];
			Hash = (string) json["hash"];
			Url = (string) json["url"];
		}
	}
}

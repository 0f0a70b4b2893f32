/*
 * WebClient that applies its Timeout, in milliseconds, to connecting and to reading each request
 * and accepts gzip-compressed responses.
 */
using System.Net;

namespace LauncherLoaderWinForms.Util
{
	public class WebClientWithTimeout : WebClient
	{
		public int Timeout { get; set; }

		protected override WebRequest GetWebRequest(System.Uri uri)
		{
			WebRequest w = base.GetWebRequest(uri);
			w.Timeout = Timeout;
			((HttpWebRequest) w).ReadWriteTimeout = Timeout;
			((HttpWebRequest) w).AutomaticDecompression = DecompressionMethods.GZip;
			return w;
		}
	}
}

/*
 * Fetches launcher, loader and bundle metadata from the update server and wraps the replies in
 * RemoteFile, Bundle, BundleIndex and BundleFileFilter. Each request goes through Get, which
 * downloads the body as a string on a per-thread WebClientWithTimeout with a 30-second timeout;
 * JSON replies are then parsed by JsonParser. Setting DisableTls before a call switches every
 * built URL to plain http.
 */
using LauncherLoaderWinForms.Network.Bundle;
using LauncherLoaderWinForms.Util;

namespace LauncherLoaderWinForms.Network.API
{
	public static class LauncherAPI
	{
		public static bool DisableTls = false;

		/// <summary>
		/// Each thread gets its own client; the field is filled lazily in Get because a
		/// ThreadStatic initializer would run only on the first thread.
		/// </summary>
		[System.ThreadStatic]
		private static WebClientWithTimeout _webClient;

		public static string GetBaseUrl()
		{
			return (DisableTls ? "http" : "https") + "://updates.example/";
		}

		private static string GetApiBaseUrl()
		{
			return GetBaseUrl() + "api/launcher/";
		}

		public static RemoteFile GetLoaderVersion()
		{
			return new RemoteFile(GetJson(GetApiBaseUrl() + "getLoaderVersion?type=exe"));
		}

		public static RemoteFile GetLauncherVersion()
		{
			return new RemoteFile(GetJson(GetApiBaseUrl() + "getLauncherVersion"));
		}

		/// <summary>
		/// The three filter lists are fetched as plain text files from the bundle's folder, not
		/// from the api path used for the index.
		/// </summary>
		public static Bundle.Bundle GetBundle(string id)
		{
			return new Bundle.Bundle(id,
				new BundleIndex(GetJson(GetBaseUrl() + "api/bundle/getBundleIndex?id=" + id)),
				GetFileFilter(id, "do_not_delete.txt"),
				GetFileFilter(id, "do_not_update.txt"),
				GetFileFilter(id, "do_not_download.txt"));
		}

		private static BundleFileFilter GetFileFilter(string bundleId, string name)
		{
			return new BundleFileFilter(Get(GetBaseUrl() + "launcher/bundle-" + bundleId + "/" + name));
		}


		private static LinkedDictionary<string, object> GetJson(string url)
		{
			return JsonParser.ParseObject(Get(url));
		}

		private static string Get(string url)
		{
			if (_webClient == null)
				_webClient = new WebClientWithTimeout();

			// The value is in milliseconds and is reapplied on every call; WebClientWithTimeout
			// uses it for both the connect and the read timeout.
			_webClient.Timeout = 30000;

			return _webClient.DownloadString(url);
		}
	}
}

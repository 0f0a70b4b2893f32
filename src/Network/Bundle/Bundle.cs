/*
 * Bundle description that pairs the server's file index with the three filters that exempt paths
 * from deletion, from update and from first download during synchronization.
 */
namespace LauncherLoaderWinForms.Network.Bundle
{
	public class Bundle
	{
		public string Id { get; }
		public BundleIndex Index { get; }
		public BundleFileFilter DoNotDelete { get; }
		public BundleFileFilter DoNotUpdate { get; }
		public BundleFileFilter DoNotDownload { get; }

		public Bundle(string id, BundleIndex index, BundleFileFilter doNotDelete, BundleFileFilter doNotUpdate,
			BundleFileFilter doNotDownload)
		{
			Id = id;
			Index = index;
			DoNotDelete = doNotDelete;
			DoNotUpdate = doNotUpdate;
			DoNotDownload = doNotDownload;
		}
	}
}

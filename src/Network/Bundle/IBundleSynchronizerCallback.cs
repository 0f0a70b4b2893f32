/*
 * Receives download progress: the total size first, then bytes added or withdrawn.
 */
namespace LauncherLoaderWinForms.Network.Bundle
{
	public interface IBundleSynchronizerCallback
	{
		void OnDownloadStart(long totalSize);
		void AddProgress(long bytes);
		void RollbackProgress(long bytes);
	}
}

/*
 * Receives byte counts as a download progresses, and counts to subtract when bytes already
 * reported are rolled back.
 */
namespace LauncherLoaderWinForms.Network.File
{
	public interface IFileBatchDownloaderCallback
	{
		void AddProgress(long bytes);
		void RollbackProgress(long bytes);
	}
}

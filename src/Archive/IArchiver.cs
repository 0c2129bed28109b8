/*
 * Contract for archive readers that count files and extract with progress.
 */
namespace CodeWithMeDownloader.Archive
{
    public interface IArchiver
    {
        int GetNumberOfFiles();
        int ExtractWithProgress(string destinationDirectory, IProgressTracker tracker);
    }
}

/*
 * Receives a maximum and running progress values during archive extraction.
 */
namespace CodeWithMeDownloader
{
    public interface IProgressTracker
    {
        void SetMaxValue(long maxValue);
        void OnProgress(long value);
    }
}

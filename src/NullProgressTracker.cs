/*
 * Progress tracker whose two methods do nothing, for callers that need no display.
 */
namespace CodeWithMeDownloader
{
  public class NullProgressTracker : IProgressTracker
  {
    public void SetMaxValue(long maxValue)
    {
    }

    public void OnProgress(long value)
    {
    }
  }
}

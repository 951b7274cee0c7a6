/*
 * Declares a contract for supplying a test pipeline description.
 */
namespace Camera.GstLiveStreamerAndEncoder
{
    internal interface IConnectionTestable
    {
        string GetTestPipeline();
    }
}

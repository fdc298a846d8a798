// Stand-in for the Touchless SDK's frame source contract (a webcam device library).
namespace Touchless.Vision.Contracts
{
    public interface IFrameSource
    {
    }
}

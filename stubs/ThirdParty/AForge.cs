// Stand-in for AForge.Video.DirectShow.VideoCaptureDevice (a camera), which no registry serves here.
// It holds only what the program calls: DataFrontEnd.CloseVideoSource stops it.
namespace AForge.Video.DirectShow
{
    public class VideoCaptureDevice
    {
        public bool IsRunning { get; private set; }

        public void SignalToStop()
        {
            IsRunning = false;
        }
    }
}

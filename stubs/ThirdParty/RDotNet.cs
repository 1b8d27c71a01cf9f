// Stand-in for the R.NET engine (RDotNet.REngine), which no registry serves here. The program only
// keeps a field of this type (DataFrontEnd.engine) and disposes it when its graph window closes
// (DataFrontEnd.CloseRWindow); the calculation itself runs locally (RSimul).
namespace RDotNet
{
    public class REngine : System.IDisposable
    {
        public void Dispose()
        {
        }
    }
}

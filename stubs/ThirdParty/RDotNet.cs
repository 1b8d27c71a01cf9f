// Stand-in for the R.NET engine (RDotNet.REngine), which no registry serves here. The program only
// keeps a field of this type (DataFrontEnd.engine); the calculation itself runs locally (RSimul).
namespace RDotNet
{
    public class REngine
    {
    }
}

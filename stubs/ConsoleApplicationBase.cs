// Stand-in for the .NET Framework's Visual Basic ConsoleApplicationBase, which .NET on Linux
// does not have; My.MyApplication only derives from it.
namespace Microsoft.VisualBasic.ApplicationServices
{
    /// <summary>
    /// Empty here, unlike the real class, which derives from ApplicationBase and exposes
    /// CommandLineArgs.
    /// </summary>
    public class ConsoleApplicationBase
    {
    }
}

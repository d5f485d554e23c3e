// Stand-in for the .NET Framework's Visual Basic Devices.Computer, which .NET on Linux
// does not have; My.MyComputer only derives from it.
namespace Microsoft.VisualBasic.Devices
{
    /// <summary>
    /// Empty here, unlike the real class, which exposes Clock, FileSystem and Network.
    /// </summary>
    public class Computer
    {
    }
}

/*
 * Process entry point; passes the command-line arguments unchanged to Main.Run.
 */
namespace check_filesystem_e
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            check_filesystem_e.Main.Run(args);
        }
    }
}

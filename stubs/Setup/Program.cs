// Stand-in for a real Windows setup program, which can't run here. Run with any arguments,
// it writes them to a file beside itself (its own path + ".log") and exits, as an unattended
// setup leaves something behind to check. Its FileDescription and FileVersion come from the
// AssemblyTitle and FileVersion it is built with.
using System.IO;
using System.Reflection;

namespace Setup {
    internal static class Program {
        private static void Main(string[] args) {
            File.WriteAllText(Assembly.GetExecutingAssembly().Location + ".log", string.Join(" ", args));
        }
    }
}

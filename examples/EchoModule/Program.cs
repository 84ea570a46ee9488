using Core.BootStrapper;

namespace EchoModule
{
    /// <summary>
    /// An example module process: ModuleExePlugin starts it with the host's process id.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            new ConsoleBootStrapper<EchoController>().Run();
        }
    }
}

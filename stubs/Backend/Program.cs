// Stand-in for the game's server: the start. Port from BACKEND_PORT (default 5180), data from BACKEND_DATA_DIR.
namespace Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("BACKEND_PORT"), out var p) ? p : 5180;
            var dataDir = Environment.GetEnvironmentVariable("BACKEND_DATA_DIR");
            if (string.IsNullOrEmpty(dataDir)) dataDir = Path.Combine(Directory.GetCurrentDirectory(), ".data", "backend");
            BackendHost.Run(port, dataDir);
            return 0;
        }
    }
}

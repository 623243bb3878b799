// Stands in for the product's server (its HTTP API v3): the replacement's entry point.
namespace CyveTor.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServerApp.Create(args).Run();
        }
    }
}

// Stand-in for the engine's logging (Brutal.Logging): each line goes to the console as
// "[Info] ..." or "[Warning] ...".
namespace Brutal.Logging
{
    public static class DefaultCategory
    {
        public static Logger Log { get; } = new();
    }

    public sealed class Logger
    {
        public void Info(string message) => Console.WriteLine($"[Info] {message}");

        public void Warning(string message) => Console.WriteLine($"[Warning] {message}");
    }
}

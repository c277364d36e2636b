// The host example's console: starts a Host, then runs one command per line until `quit` or end of input.
namespace Example;

internal static class Program
{
    private static void Main()
    {
        using var host = new Host();
        System.Console.Write(host.StartOutput);
        for (string? line; (line = System.Console.ReadLine()) != null && line.Trim() != "quit";)
            System.Console.Write(host.Run(line));
    }
}

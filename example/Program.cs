using System;
using TestNewScale;

/// <summary>
/// Usage: example MACHINEID HOST[:PORT] FILE... registers the scale, links to it over UDP, tests the
/// link, sends each file as PLU data and prints the scale's status.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: example MACHINEID HOST[:PORT] FILE...");
            return 2;
        }
        var scale = new CommmunicationClass();
        uint handle = scale.AddDevice(args[0]);
        scale.Onprogress += (h, position, max) => Console.WriteLine($"progress {position} of {max}");
        scale.Onerror += (h, error) => Console.WriteLine($"error {error}");
        scale.Oncomplete += (h, flag) => Console.WriteLine($"complete {flag}");
        scale.Config(args[1], "", args[0], 0, (int)TCommunicationsMode.cmUDP);
        Console.WriteLine($"handle {handle}, connection {scale.Connection()}");
        for (int i = 2; i < args.Length; i++)
        {
            Console.WriteLine($"{args[i]}: {scale.Downloadplu(args[i])}");
        }
        Console.WriteLine(scale.GetStatusInfo());
        return 0;
    }
}

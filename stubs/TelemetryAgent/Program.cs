// The stand-in agent's start: dotnet run --project stubs/TelemetryAgent -- FILE
using System;
using System.Threading;
using Caltavel.TelemetryAgent;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: TelemetryAgent FILE");
    return 2;
}
using (SnapshotServer server = new SnapshotServer(args[0]))
{
    server.Start();
    Console.WriteLine("Serving " + args[0] + " at http://127.0.0.1:18741/snapshot; Ctrl+C stops.");
    Thread.Sleep(Timeout.Infinite);
}
return 0;

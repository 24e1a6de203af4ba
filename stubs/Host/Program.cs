// Host stand-in for the MAUI platform: the start. `dotnet run --project stubs/Host` runs the app on the
// stand-in until Ctrl-C (SIGINT) or SIGTERM, printing each page it shows.
using System.Runtime.InteropServices;

namespace Host;

public static class Program
{
    public static async Task<int> Main()
    {
        var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.TrySetResult();
        }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

        var host = await AppHost.StartAsync(new HostOptions { CrashOnUnhandledException = true });
        Console.WriteLine("[host] running; Ctrl-C to stop");
        await Task.WhenAny(stop.Task, host.Completion);
        await host.StopAsync();
        return 0;
    }
}

// Replacement for the VRC package-manager library's process runner.
using System.Diagnostics;

namespace VRC.PackageManagement.Core;

public class CustomDataReceivedEventArgs : EventArgs
{
    public CustomDataReceivedEventArgs(string data) => Data = data;

    public string Data { get; }
}

public static class ProcessAsyncHelper
{
    public class Result
    {
        public int ExitCode { get; set; }
        public string StdOut { get; set; } = "";
    }

    public static Task<Result> RunAsync(ProcessStartInfo startInfo, Action<object, CustomDataReceivedEventArgs>? stdOutCallback = null, Action<object, CustomDataReceivedEventArgs>? stdErrCallback = null) =>
        throw new NotImplementedException();

    public static Task<Result> RunAsync(Process process, Action<object, CustomDataReceivedEventArgs>? stdOutCallback = null, Action<object, CustomDataReceivedEventArgs>? stdErrCallback = null) =>
        throw new NotImplementedException();
}

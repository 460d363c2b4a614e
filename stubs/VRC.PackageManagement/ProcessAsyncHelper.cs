// Replacement for the VRC package-manager library's process runner.
using System.Diagnostics;
using System.Text;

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
        RunAsync(new Process { StartInfo = startInfo }, stdOutCallback, stdErrCallback);

    public static Task<Result> RunAsync(Process process, Action<object, CustomDataReceivedEventArgs>? stdOutCallback = null, Action<object, CustomDataReceivedEventArgs>? stdErrCallback = null)
    {
        var stdOut = new StringBuilder();
        process.OutputDataReceived += (sender, e) =>
        {
            if (e.Data == null) return;
            stdOut.AppendLine(e.Data);
            stdOutCallback?.Invoke(sender, new CustomDataReceivedEventArgs(e.Data));
        };
        process.ErrorDataReceived += (sender, e) =>
        {
            if (e.Data != null) stdErrCallback?.Invoke(sender, new CustomDataReceivedEventArgs(e.Data));
        };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // started here, so a process that cannot start throws to the caller; completes once the output has been read
        return process.WaitForExitAsync().ContinueWith(_ => new Result { ExitCode = process.ExitCode, StdOut = stdOut.ToString() });
    }
}

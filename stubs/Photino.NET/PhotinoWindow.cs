// Plain stand-in for Photino.NET's PhotinoWindow (Photino.Native needs glibc 2.38, these machines have 2.36).
// It shows no window: Load prints the address to open in a browser; the file dialogs run zenity.
using System.Diagnostics;
using System.Drawing;

namespace Photino.NET;

/// <summary>
/// PhotinoWindow's fluent API without a native window: its properties only store values, and
/// WaitForClose blocks on an event that Close sets.
/// </summary>
public delegate bool NetClosingDelegate(object sender, EventArgs e);

public class PhotinoWindow
{
    private readonly ManualResetEventSlim _closed = new();

    public PhotinoWindow(PhotinoWindow? parent = null)
    {
    }

    public string IconFile { get; set; } = "";
    public string Title { get; set; } = "";
    public bool UseOsDefaultSize { get; set; }
    public bool Resizable { get; set; }
    public bool Centered { get; set; }
    public Size Size { get; set; }
    public Point Location { get; set; }
    public IntPtr WindowHandle => IntPtr.Zero;

    public event EventHandler? WindowCreated;
    public event NetClosingDelegate? WindowClosing;
    public event EventHandler<Size>? WindowSizeChangedHandler;
    public event EventHandler<Point>? WindowLocationChangedHandler;

    public PhotinoWindow Load(string url)
    {
        Console.WriteLine($"Showing {url}");
        return this;
    }

    public PhotinoWindow LoadRawString(string content)
    {
        var file = Path.Combine(Path.GetTempPath(), $"creator-companion-{Environment.ProcessId}.html");
        File.WriteAllText(file, content);
        Console.WriteLine($"Showing {file}");
        return this;
    }

    // Like a window's UI thread: the close that Close() asks for runs here, where WindowClosing is raised
    public void WaitForClose()
    {
        WindowCreated?.Invoke(this, EventArgs.Empty);
        _closed.Wait();
        WindowClosing?.Invoke(this, EventArgs.Empty);
    }

    public void Close() => _closed.Set();

    /// <summary>
    /// Runs the action at once on the calling thread, whereas Photino queues it onto the window's
    /// UI thread.
    /// </summary>
    public void Invoke(Action action) => action();

    public PhotinoWindow SetWidth(int width)
    {
        Size = new Size(width, Size.Height);
        WindowSizeChangedHandler?.Invoke(this, Size);
        return this;
    }

    public PhotinoWindow SetHeight(int height)
    {
        Size = new Size(Size.Width, height);
        WindowSizeChangedHandler?.Invoke(this, Size);
        return this;
    }

    /// <summary>
    /// Both ignore their argument, since there is no window to show dev tools or a context menu in.
    /// </summary>
    public PhotinoWindow SetDevToolsEnabled(bool enabled) => this;

    public PhotinoWindow SetContextMenuEnabled(bool enabled) => this;

    public string[]? ShowOpenFolder(string title = "Choose file", string? defaultPath = null, bool multiSelect = false) =>
        Zenity(title, defaultPath, multiSelect, "--directory");

    public string[]? ShowOpenFile(string title = "Choose file", string? defaultPath = null, bool multiSelect = false) =>
        Zenity(title, defaultPath, multiSelect);

    private static string[]? Zenity(string title, string? defaultPath, bool multiSelect, string? extra = null)
    {
        var startInfo = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, UseShellExecute = false };
        startInfo.ArgumentList.Add("--file-selection");
        startInfo.ArgumentList.Add("--title=" + title);
        if (extra != null) startInfo.ArgumentList.Add(extra);
        if (multiSelect) startInfo.ArgumentList.Add("--multiple");
        if (!string.IsNullOrWhiteSpace(defaultPath)) startInfo.ArgumentList.Add("--filename=" + defaultPath.TrimEnd('/') + "/");
        try
        {
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return process.ExitCode == 0 && output.Length > 0 ? output.Split('|') : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}

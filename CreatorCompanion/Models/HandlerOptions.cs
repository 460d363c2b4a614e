namespace VCCApp.Models;

/// <summary>
/// Settings for RouteHandlers
/// </summary>
public record struct HandlerOptions
{
    /// <summary>
    /// Required so the Timeout initializer runs; default(HandlerOptions) skips it and leaves
    /// Timeout at 0, not 600000.
    /// </summary>
    public HandlerOptions()
    {
    }

    /// <summary>
    /// Timeout for WebSockets in Milliseconds (default: 10 minutes)
    /// </summary>
    public int Timeout { get; set; } = 1000 * 60 * 10;
}

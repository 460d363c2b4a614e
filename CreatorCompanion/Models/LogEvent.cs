using Serilog.Events;

namespace VCCApp.Models;

/// <summary>
/// A single Log Event
/// </summary>
public record struct LogEvent(string Message, LogEventLevel Level, DateTime Timestamp);

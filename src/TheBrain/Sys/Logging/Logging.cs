using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace TheBrain.Sys.Logging;

/// <summary>
/// A log line with its attributes, written through <see cref="ILogger"/>.
/// </summary>
public sealed class LogMessage
{
    private readonly List<KeyValuePair<string, object?>> _attributes = new();

    private LogMessage(string text, Exception? exception)
    {
        Text = text;
        Exception = exception;
    }

    public string Text { get; }

    public Exception? Exception { get; }

    public static LogMessage Create(string text) => new(text, null);

    public static LogMessage Create(string text, Exception? exception) => new(text, exception);

    public static LogMessage Create(string format, params object?[] args) =>
        new(string.Format(format, args), args.OfType<Exception>().FirstOrDefault());

    public LogMessage WithMenuAttr(string name, object? value)
    {
        _attributes.Add(new(name, value));
        return this;
    }

    public override string ToString() => _attributes.Count == 0
        ? Text
        : Text + " [" + string.Join(", ", _attributes.Select(a => $"{a.Key}={a.Value}")) + "]";
}

public interface ILogger
{
    void Debug(LogMessage message, int eventId = 0);
    void Debug(string message, int eventId = 0);
    void Info(LogMessage message, int eventId = 0);
    void Info(string message, int eventId = 0);
    void Warn(LogMessage message, int eventId = 0);
    void Warn(string message, int eventId = 0);
    void Error(LogMessage message, int eventId = 0);
    void Error(string message, int eventId = 0);
}

/// <summary>
/// Hands out loggers that write through NLog to the console and, once
/// <see cref="SetLogOutputDirectory"/> is called, to a log file in that directory.
/// </summary>
public static class LogManager
{
    private static readonly object Gate = new();
    private static bool _configured;

    public static string? LogOutputDirectory { get; private set; }

    public static ILogger GetLogger(string name)
    {
        EnsureConfigured();
        return new NLogLogger(NLog.LogManager.GetLogger(name));
    }

    public static ILogger GetLogger(Type type) => GetLogger(type.FullName ?? type.Name);

    public static void SetLogOutputDirectory(string directory)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(directory);
            LogOutputDirectory = directory;
            Configure();
        }
    }

    private static void EnsureConfigured()
    {
        lock (Gate)
        {
            if (!_configured)
            {
                Configure();
            }
        }
    }

    private static void Configure()
    {
        var layout = Layout.FromString("${longdate} ${level:uppercase=true} ${logger} ${message}${onexception:${newline}${exception:format=tostring}}");
        var config = new LoggingConfiguration();
        config.AddRuleForAllLevels(new ConsoleTarget("console") { Layout = layout });
        if (LogOutputDirectory != null)
        {
            config.AddRuleForAllLevels(new FileTarget("file")
            {
                FileName = Path.Combine(LogOutputDirectory, "Output.log"),
                Layout = layout
            });
        }

        NLog.LogManager.Configuration = config;
        _configured = true;
    }

    private sealed class NLogLogger(NLog.Logger logger) : ILogger
    {
        public void Debug(LogMessage message, int eventId = 0) => Write(NLog.LogLevel.Debug, message, eventId);
        public void Debug(string message, int eventId = 0) => Debug(LogMessage.Create(message), eventId);
        public void Info(LogMessage message, int eventId = 0) => Write(NLog.LogLevel.Info, message, eventId);
        public void Info(string message, int eventId = 0) => Info(LogMessage.Create(message), eventId);
        public void Warn(LogMessage message, int eventId = 0) => Write(NLog.LogLevel.Warn, message, eventId);
        public void Warn(string message, int eventId = 0) => Warn(LogMessage.Create(message), eventId);
        public void Error(LogMessage message, int eventId = 0) => Write(NLog.LogLevel.Error, message, eventId);
        public void Error(string message, int eventId = 0) => Error(LogMessage.Create(message), eventId);

        private void Write(NLog.LogLevel level, LogMessage message, int eventId)
        {
            var text = eventId == 0 ? message.ToString() : $"({eventId}) {message}";
            logger.Log(level, message.Exception, text);
        }
    }
}

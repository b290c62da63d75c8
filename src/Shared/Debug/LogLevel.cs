namespace Shared.Debug
{
    /// <summary>
    /// Log levels, from least to most verbose. The values are shared with the native proxy log callback.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace,
        Dump
    }
}

namespace Alvario.Modules.Logging.Loggers;

/// <summary>
/// The uninstall module's log.
/// </summary>
public class LoggersUm : LoggerBase<LoggersUm>
{
}

/*
 * Fans each log call out to a list of targets in the order they were given, and disposes those
 * targets that are disposable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug.Interfaces;

namespace Shared.Debug;

public class CompositeLogger : ILogTarget, IDisposable
{
    private readonly IList<ILogTarget> _loggers;

    public CompositeLogger(params ILogTarget[] logTargets)
    {
        // Null targets passed to the constructor are dropped here, so Log never meets them.
        _loggers = logTargets.Where(logTarget => logTarget != null).ToList();
    }

    public void Log(DateTime time, LogLevel level, string message)
    {
        foreach (var logger in _loggers)
        {
            logger.Log(time, level, message);
        }
    }

    public void Dispose()
    {
        foreach (var logger in _loggers)
        {
            (logger as IDisposable)?.Dispose();
        }
    }

    public void Add(ILogTarget logger)
    {
        _loggers.Add(logger);
    }
}

/*
 * Sink that receives one log entry as its time, level and output text.
 */
using System;
using Shared.Debug;

namespace Shared.Debug.Interfaces
{
    public interface ILogTarget
    {
        void Log(DateTime time, LogLevel level, string output);
    }
}

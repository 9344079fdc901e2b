using System;

namespace Data.Abstractions
{
    public interface ILoggerService
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(Exception exception);
    }
}

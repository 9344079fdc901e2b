using System;

namespace PluginMain.Abstractions
{
    public interface IPluginLogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(Exception exception);
        void Error(string message, Exception exception);
    }
}

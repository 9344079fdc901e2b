using System;
using Data.DTOs;

namespace Data.EventArguments
{
    public class ConfigInstanceEventArgs : EventArgs
    {
        public InstanceConfigurations Config { get; set; }
    }
}

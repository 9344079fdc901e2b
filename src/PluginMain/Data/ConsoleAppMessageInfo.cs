using System.Text.Json;
using System.Text.Json.Nodes;
using Data.Abstractions;
using Data.Enums;
using Data.Helpers;

namespace Data
{
    /// <summary>
    /// One line of the exchange with the Updater: the request in its --data argument, the result on its output.
    /// </summary>
    public class ConsoleAppMessageInfo
    {
        public ConsoleAppMessageInfo()
        {
        }

        public ConsoleAppMessageInfo(ConsoleAppMessageType type, ConsoleAppMethod method, IConsoleAppMessageData data)
        {
            Type = type;
            Method = method;
            Data = data is null ? null : JsonSerializer.SerializeToNode(data, data.GetType(), JsonHelper.JsonSerializerOptions);
        }

        public ConsoleAppMessageType Type { get; set; }

        public ConsoleAppMethod Method { get; set; }

        public JsonNode Data { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using iikoFront;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Skin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginMain.Tests
{
    /// <summary>
    /// One front stand-in for the test run, whose plugin folder is the test folder; the plugin is started as the front starts it.
    /// </summary>
    internal static class TestFront
    {
        public static readonly string PluginFolder = Path.GetDirectoryName(typeof(TestFront).Assembly.Location);
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), $"PluginMainTests_{Guid.NewGuid():N}");
        public static readonly Front Front = new Front(PluginFolder, DataFolder);

        public static SkinPlugin StartPlugin()
        {
            Front.Buttons.Clear();
            Front.Messages.Clear();
            return new SkinPlugin();
        }

        public static MainPlugin MainPluginOf(SkinPlugin skin)
        {
            return (MainPlugin)typeof(SkinPlugin).GetField("_mainPlugin", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(skin);
        }

        /// <summary>
        /// Presses the newest plugin-menu button with the caption given and answers its chooser popups; returns the popups shown.
        /// </summary>
        public static List<string> Press(string caption, params int[] choices)
        {
            var viewManager = new ScriptedViewManager(choices);
            Front.ViewManager = viewManager;
            Front.PressButton(Front.Buttons.FindLastIndex(x => x.Caption == caption));
            return viewManager.Popups;
        }

        public static string PluginLog()
        {
            var path = Path.Combine(DataFolder, "Logs", $"plugin-{Path.GetFileName(PluginFolder)}.log");
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        private sealed class ScriptedViewManager : IViewManager
        {
            private readonly Queue<int> _choices;

            public ScriptedViewManager(IEnumerable<int> choices)
            {
                _choices = new Queue<int>(choices);
            }

            public List<string> Popups { get; } = new List<string>();

            public void ShowOkPopup(string title, string message)
            {
                Popups.Add($"{title}: {message}");
            }

            public int ShowChooserPopup(string title, IReadOnlyList<string> items)
            {
                Popups.Add($"{title}: {string.Join(", ", items)}");
                return _choices.Count > 0 ? _choices.Dequeue() : -1;
            }
        }
    }
}

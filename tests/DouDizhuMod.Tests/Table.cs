using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DouDizhuMod.Engine;
using DouDizhuRunner;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DouDizhuMod.Tests
{
    /// <summary>Starts the plug-in through the runner and reads what its frames drew.</summary>
    internal sealed class Table
    {
        public readonly StringWriter Output = new StringWriter();
        public readonly HostRunner Runner;

        public Table(string config = "AiThinkSeconds = 0.1")
        {
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "dspdoudizhu.zalsalio.cfg"), "[General]\n" + config + "\n");
            Runner = new HostRunner(Output);
        }

        /// <summary>A combat save, landed on planet 5, with dark fog as `fog` sets it.</summary>
        public static Table Landed(string fog = "3 2 1 2 1", string config = "AiThinkSeconds = 0.1")
        {
            var t = new Table(config);
            t.Run("load", "land 5 Alpha", "fog " + fog);
            return t;
        }

        /// <summary>The plug-in's game, read from its window.</summary>
        public DDZGame Game
        {
            get
            {
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
                object ui = Runner.Plugin.GetType().GetField("_ui", Flags).GetValue(Runner.Plugin);
                return (DDZGame)ui.GetType().GetField("_game", Flags).GetValue(ui);
            }
        }

        /// <summary>Clicks the i-th card of the local hand as last drawn (0 = the highest).</summary>
        public Table ClickCard(int i)
        {
            GUIItem card = GUI.Drawn.Where(d => d.IsButton && d.Text == "").ElementAt(i);
            return Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "click {0} {1}", card.Rect.center.x, card.Rect.center.y));
        }

        public Table Run(params string[] lines)
        {
            foreach (string l in lines) Runner.Execute(l);
            return this;
        }

        public static IEnumerable<GUIItem> Labels { get { return GUI.Drawn.Where(d => !d.IsButton); } }
        public static bool Shows(string text) { return Labels.Any(d => d.Text.Contains(text)); }
        public static GUIItem Button(string text) { return GUI.Drawn.FirstOrDefault(d => d.IsButton && d.Text.StartsWith(text, StringComparison.Ordinal)); }
        public static bool Enabled(string text) { var b = Button(text); return b != null && b.Enabled; }
        public static string TopBar { get { var l = Labels.FirstOrDefault(d => d.Text.StartsWith("第") && d.Text.Contains("阶段")); return l == null ? "" : l.Text; } }
        public static bool Settled { get { return TopBar.Contains("阶段:结算"); } }

        /// <summary>Opens the table and plays the local seat with 不叫 and 提示 / 出 牌 (or 不出) until the round settles.</summary>
        public Table PlayRound()
        {
            if (!Shows("阶段")) Run("key alt+p");
            for (int i = 0; i < 3000 && !Settled; i++)
            {
                if (Enabled("不叫")) Run("press 不叫");
                else if (Enabled("💡"))
                {
                    Run("press 💡");
                    Run(Enabled("出 牌") ? "press 出 牌" : "press 不出");
                }
                else Run("wait 0.1");
            }
            Assert.True(Settled, "the round did not settle");
            return this;
        }

        /// <summary>Plays fresh tables until a round ends as wanted; returns the table that got it.</summary>
        public static Table Until(bool win, Func<Table> start)
        {
            for (int i = 0; i < 150; i++)
            {
                Table t = start().PlayRound();
                if (Shows("你 输 了") != win) return t;
                t.Runner.Quit();
            }
            throw new Xunit.Sdk.XunitException("no round ended with a " + (win ? "win" : "loss") + " in 150 tries");
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Drives the engine stand-in for tests: a fresh world, frames stepped by hand.</summary>
    public static class TestEngine
    {
        /// <summary>Destroys everything and points PlayerPrefs at a new empty file.</summary>
        public static void Reset()
        {
            Player.Reset();
            UnityEngine.Localization.Settings.LocalizationSettings.Reset();
            PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid() + ".json");
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Player.Frame();
        }

        /// <summary>Steps frames until the condition holds or the real-time limit passes (network replies take real time).</summary>
        public static bool Until(Func<bool> condition, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Player.Frame();
                Thread.Sleep(1);
            }
            return true;
        }
    }
}

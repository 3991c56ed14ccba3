/*
 * In a player build started with "-watchparent <pid>", checks every two seconds whether that
 * process still exists and quits the application once the lookup fails. Init runs automatically on
 * load, validates the argument and creates a persistent GameObject whose ParentWatcherRunner does
 * the checking through InvokeRepeating.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace DigitalHuman.Core
{
    public static class ParentWatcher
    {
        const string FlagName = "-watchparent";
        const float CheckIntervalSeconds = 2f;

        [RuntimeInitializeOnLoadMethod]
        static void Init()
        {
            if (Application.isEditor) return;

            var args = Environment.GetCommandLineArgs();
            var idx = Array.IndexOf(args, FlagName);
            // The flag needs a following value; a missing value, a non-numeric one or a PID of 1
            // or less leaves the watcher off.
            if (idx < 0 || idx + 1 >= args.Length) return;

            if (!int.TryParse(args[idx + 1], out int parentPid)) return;
            if (parentPid <= 1) return;

            UnityEngine.Debug.Log($"[ParentWatcher] watching PID {parentPid}");

            var go = new GameObject("[ParentWatcher]");
            // Keeps the runner checking across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var runner = go.AddComponent<ParentWatcherRunner>();
            runner.Begin(parentPid, CheckIntervalSeconds);
        }
    }

    internal class ParentWatcherRunner : MonoBehaviour
    {
        int _parentPid;

        public void Begin(int parentPid, float interval)
        {
            _parentPid = parentPid;
            // The first check comes after one interval, then one every interval.
            InvokeRepeating(nameof(Check), interval, interval);
        }

        void Check()
        {
            try
            {
                // GetProcessById throws when no process has that id; the result is only disposed.
                Process.GetProcessById(_parentPid).Dispose();
            }
            catch
            {
                // Any exception from the lookup, not only a missing process, ends the application.
                UnityEngine.Debug.Log($"[ParentWatcher] parent PID {_parentPid} gone — quitting");
                Application.Quit();
            }
        }
    }
}

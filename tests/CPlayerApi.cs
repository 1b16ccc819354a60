/*
 * Stands in for the player API in tests. Properties set without a container go to the shared
 * iProperties dictionary, which tests preload and read. Properties set with a container go to the
 * numbered dictionaries that GetPropertyContainer hands out. EventCall, AsyncEventCallback and
 * DirectXReady only append to public lists, so a test can assert what was raised and in what
 * order, and iOnEventCall lets it act at the moment an event is recorded. Two static helpers run
 * external programs and build media files with ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NCommon;

namespace NDirectX.Tests
{
    /// <summary>
    /// The caller's side for the tests: a property store that records every event.
    /// </summary>
    public class CPlayerApi : IPlayerApiDX
    {
        public Dictionary<TProperty, object> iProperties = new Dictionary<TProperty, object>();
        public List<Tuple<TEventCall, Dictionary<TProperty, object>>> iEvents = new List<Tuple<TEventCall, Dictionary<TProperty, object>>>();
        public List<TEventCallback> iCallbacks = new List<TEventCallback>();
        public List<Tuple<TError, TEventCall>> iReady = new List<Tuple<TError, TEventCall>>();
        private List<Dictionary<TProperty, object>> iContainers = new List<Dictionary<TProperty, object>>();
        public Action iOnEventCall;

        /// <summary>
        /// Container ids are 1-based: the first call returns 1 and the second returns 2, because
        /// each id is the list count right after the add. SetProperty and EventCall subtract one to
        /// index, so an id of 0 or one never handed out makes the indexer throw.
        /// </summary>
        public uint GetPropertyContainer()
        {
            this.iContainers.Add(new Dictionary<TProperty, object>());
            return (uint)this.iContainers.Count;
        }

        public void SetProperty<T>(TProperty aProperty, T aValue)
        {
            this.iProperties[aProperty] = aValue;
        }

        public void SetProperty<T>(TProperty aProperty, T aValue, uint aContainer)
        {
            this.iContainers[(int)aContainer - 1][aProperty] = aValue;
        }

        /// <summary>
        /// Throws if the property was never set, and the cast throws if the stored boxed type
        /// differs from T.
        /// </summary>
        public T GetProperty<T>(TProperty aProperty)
        {
            return (T)this.iProperties[aProperty];
        }

        public void EventCall(TEventCall aEvent, uint aContainer)
        {
            // The recorded event holds the container's dictionary itself, not a copy, so later
            // SetProperty calls on that container also show in events already recorded.
            this.iEvents.Add(Tuple.Create(aEvent, this.iContainers[(int)aContainer - 1]));
            if (this.iOnEventCall != null)
            {
                this.iOnEventCall();
            }
        }

        public void AsyncEventCallback(TEventCallback aCallback)
        {
            this.iCallbacks.Add(aCallback);
        }

        public void DirectXReady(TError aError, TEventCall aEvent)
        {
            this.iReady.Add(Tuple.Create(aError, aEvent));
        }

        /// <summary>
        /// Runs a program and gives what it printed; it must succeed.
        /// </summary>
        public static string Run(string aProgram, string aArguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(aProgram, aArguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from stalling on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception(aProgram + " " + aArguments + " failed");
                }
                // Trimming drops the trailing newline, so single-value output such as a codec name
                // compares exactly.
                return output.Trim();
            }
        }

        /// <summary>
        /// Makes a media file in a new temp folder with ffmpeg's lavfi source.
        /// </summary>
        public static string MakeMedia(string aSource, string aName)
        {
            // A fresh GUID-named folder per call keeps repeated files from colliding; nothing here
            // deletes it.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, aName);
            // aSource is passed unquoted as the lavfi input while the path is quoted, and -y
            // overwrites an existing file.
            Run("ffmpeg", "-v error -y -f lavfi -i " + aSource + " \"" + path + "\"");
            return path;
        }
    }
}

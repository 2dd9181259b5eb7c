using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the controller stand-in and the program with mono, as a user does, and reads what they
    /// print. The tests of this class run one after another: they share the controller's port.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Four folders above the test binaries' folder; the exe paths passed to Run are resolved
        /// from here.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        private sealed class Run : IDisposable
        {
            private readonly Process process;
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public Run(string exe, string arguments, string panels = null)
            {
                ProcessStartInfo info = new ProcessStartInfo("mono", $"{Path.Combine(root, exe)} {arguments}")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                if (panels != null)
                {
                    info.Environment["ADI_PANELS"] = panels;
                }
                process = Process.Start(info);
                // Lines are queued from the output reader thread; a null Data marks the end of
                // output and is not queued.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lines.Add(e.Data);
                    }
                };
                process.BeginOutputReadLine();
            }

            public void Write(string line)
            {
                process.StandardInput.WriteLine(line);
            }

            /// <summary>
            /// Returns the lines printed up to the first that contains text; fails when none has
            /// come within 10 s.
            /// </summary>
            public List<string> Until(string text)
            {
                List<string> read = new List<string>();
                DateTime deadline = DateTime.Now.AddSeconds(10);
                // TryTake throws on a negative timeout other than -1, and -1 waits forever.
                // Clamping the remaining time to 0 after the deadline makes the loop end as soon
                // as the queue is empty.
                while (lines.TryTake(out string line, (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds)))
                {
                    read.Add(line);
                    if (line.Contains(text))
                    {
                        return read;
                    }
                }
                // Assert.Fail throws, so the return below is never reached.
                Assert.Fail($"no line with \"{text}\" in:\n{string.Join("\n", read)}");
                return read;
            }

            public void Dispose()
            {
                // Kills the whole process tree and waits for it to exit, so the controller's port
                // is free before the next test starts another one.
                process.Kill(true);
                process.WaitForExit();
            }
        }

        private static Run Controller(string arguments)
        {
            Run controller = new Run("stubs/Controller/bin/Debug/net48/Controller.exe", arguments);
            // Waiting for this line keeps the program from trying to connect before the listener
            // has started.
            controller.Until("listening");
            return controller;
        }

        private static Run Program(string panels = null)
        {
            return new Run("src/bin/Debug/net48/BR.Adi.exe", "", panels);
        }

        [Fact]
        public void ConnectsReadsAndSwitchesPanels()
        {
            using Run controller = Controller("guChangeCount=1");
            using Run program = Program();
            // Each Until consumes lines up to its match, so these lines must appear in exactly
            // this order.
            foreach (string line in new[] { "Service Connected Error=0", "Cpu Connected Error=0", "Variable Connected Error=0", "Value=1", "Panel 1 is unlocked", "Panel 2 is locked" })
            {
                program.Until(line);
            }
            // This line goes to the controller's standard input and changes the value the program
            // reads.
            controller.Write("guChangeCount=2");
            program.Until("Value=2");
            program.Until("Panel 1 is locked");
            program.Until("Panel 2 is unlocked");
        }

        [Fact]
        public void OtherValueLeavesPanelsAlone()
        {
            using Run controller = Controller("guChangeCount=7");
            using Run program = Program();
            program.Until("Value=7");
            // Returns the lines between two successive Value=7 lines; reading an unchanged value
            // must print nothing about panels.
            Assert.DoesNotContain(program.Until("Value=7"), line => line.Contains("Panel"));
        }

        [Fact]
        public void ErrorsReachTheErrorHandler()
        {
            // With no controller listening, the Cpu connect fails and must still reach the error
            // handler. This run is disposed before the controller starts.
            using (Run alone = Program())
            {
                alone.Until("Error:");
            }
            using Run controller = Controller("other=3");
            using Run program = Program();
            // [^1] is the matched "Error:" line. Since the controller defines only "other", the
            // error must name the missing variable.
            Assert.Contains("guChangeCount", program.Until("Error:")[^1]);
            // The program keeps reading after that error, so defining the variable later must
            // still produce a value and a panel change.
            controller.Write("guChangeCount=1");
            program.Until("Value=1");
            program.Until("Panel 1 is unlocked");
        }

        [Fact]
        public void PanelNotDetectedIsLeftAlone()
        {
            using Run controller = Controller("guChangeCount=2");
            using Run program = Program("15");
            program.Until("Value=2");
            // With only this panel detected, value 2 prints no panel line, while value 1 below
            // still unlocks one.
            Assert.DoesNotContain(program.Until("Value=2"), line => line.Contains("Panel"));
            controller.Write("guChangeCount=1");
            program.Until("Panel 1 is unlocked");
        }
    }
}

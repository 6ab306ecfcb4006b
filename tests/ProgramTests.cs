/*
 * Runs the built command-line program as a child process and checks what it prints for help,
 * reading a slot, setting a slot with or without a delay, and failures. Each test instance points
 * the program at its own temporary state file through an environment variable and deletes it on
 * dispose, so state carries over only between runs within one test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
namespace mx_pcie_ctl.Tests
{
    public class ProgramTests : IDisposable
    {
        // Each test gets its own card state, so the slots start powered off.
        private readonly string statePath = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(statePath);
        }

        // Starts the built program as a user would, with the driver stand-in from stubs/, and
        // returns all it prints.
        private string Run(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "mx-pcie-ctl.dll " + args)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The relative path climbs four directories from the test output folder to the stubs
            // folder, so the native library is loaded from there.
            info.Environment["LD_LIBRARY_PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            info.Environment["MXPCIE_STATE"] = statePath;

            using (Process process = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read, so a full pipe on either
                // stream cannot block the child before it exits.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Stderr is appended after all of stdout, so the result does not keep the order in
                // which lines were printed across the two streams.
                return output + error.Result;
            }
        }

        [Fact]
        public void MissingIndexPrintsHelpWithExamples()
        {
            string output = Run("");

            Assert.Contains("Required option 'i' is missing.", output);
            Assert.Contains("brinofen-pcie-ctl -i 1 -m 1 -t 200", output);
        }

        [Fact]
        public void ReadPrintsSlotStatus()
        {
            Assert.Equal("PCIE slot 1 power status: 0\n", Run("-i 1"));
        }

        [Fact]
        public void SetPrintsStatusReadBackAndKeepsIt()
        {
            Assert.Equal("PCIE slot 1 power status: 1\n", Run("-i 1 -m 1"));
            // A second, plain read shows that the value set in the first run was kept in the state
            // file.
            Assert.Equal("PCIE slot 1 power status: 1\n", Run("-i 1"));
        }

        [Fact]
        public void SetWithDelayPrintsStatusReadBack()
        {
            Assert.Equal("PCIE slot 2 power status: 1\n", Run("-i 2 -m 1 -t 200"));
        }

        [Fact]
        public void FailedSetPrintsFailureAndFailedReadPrintsNothing()
        {
            Assert.Equal("Failed to set PCIE slot 9 power status.\n", Run("-i 9 -m 1"));
            Assert.Equal("Failed to set PCIE slot 9 power status.\n", Run("-i 9 -m 1 -t 10"));
            // Only the reset variant refuses a negative delay, so this shows -t is routed there.
            Assert.Equal("Failed to set PCIE slot 2 power status.\n", Run("-i 2 -m 1 -t -1"));
            // Both streams must be empty here.
            Assert.Equal("", Run("-i 9"));
        }
    }
}

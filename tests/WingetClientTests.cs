/*
 * Runs WingetClient against a stub winget placed first on PATH, whose package state lives in a
 * temp copy of packages.tsv named by WINGET_STUB_STATE. The constructor resets both variables for
 * each test, so installs and PATH changes do not carry over. Two tests put a script ahead of the
 * stub that floods standard error, and use a timeout to check that the calls still return.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SoftwareUpdater.Tests
{
    // Every WingetClient test stays in this class: they change PATH and WINGET_STUB_STATE for the whole process.
    public class WingetClientTests
    {
        static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// Resolved four directories above the test binaries' output directory.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));

        public WingetClientTests()
        {
            string state = Path.GetTempFileName();
            File.Copy(Path.Combine(Stubs, "packages.tsv"), state, true);
            Environment.SetEnvironmentVariable("WINGET_STUB_STATE", state);
            // Built from OriginalPath rather than the current PATH, so directories prepended by an
            // earlier test are dropped.
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + OriginalPath);
        }

        // Puts first on PATH a winget that writes 1 MB to standard error, more than a pipe holds, then runs the stand-in.
        static void FloodStandardErrorFirst()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string winget = Path.Combine(dir, "winget");
            // The script writes 1,000,000 'e' bytes to standard error, then replaces itself with
            // the stub and passes on all arguments.
            File.WriteAllText(winget, "#!/bin/sh\nhead -c 1000000 /dev/zero | tr '\\0' e >&2\nexec \"" + Path.Combine(Stubs, "winget") + "\" \"$@\"\n");
            // Without the execute bit, the script could not be started by name.
            File.SetUnixFileMode(winget, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        static string Within30Seconds(Func<string> call)
        {
            // Running the call on a pool thread lets a deadlocked read fail the assertion after 30
            // seconds instead of stalling the whole test run.
            Task<string> task = Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "the call hung");
            return task.Result;
        }

        [Fact]
        public void BothCallsReturnEmptyWhenWingetCannotBeStarted()
        {
            // A PATH that holds only a new empty directory leaves no winget to find.
            Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
            Assert.Equal("", WingetClient.GetSoftwareData("list"));
            Assert.Equal("", WingetClient.DoSoftwareDataAction("install --id Git.Git"));
        }

        [Fact]
        public void UpgradeListsAvailableUpdatesWithoutTheClosingLine()
        {
            // Each row ends with a pipe and a newline, and the non-ASCII name must come through
            // unchanged.
            Assert.Equal("Name|Id|Version|Available|Source|\n"
                + "Mozilla Firefox (x64 en-US)|Mozilla.Firefox|131.0.3|133.0|winget|\n"
                + "微信|Tencent.WeChat|3.9.10.19|3.9.12.17|winget|\n", WingetClient.GetSoftwareData("upgrade"));
            FloodStandardErrorFirst();
            Assert.StartsWith("Name|Id|", Within30Seconds(() => WingetClient.GetSoftwareData("upgrade")));
        }

        [Fact]
        public void ListHoldsInstalledSoftwareOnly()
        {
            string table = WingetClient.GetSoftwareData("list");
            Assert.Contains("\nMicrosoft Visual Studio Code|Microsoft.VisualStudioCode|1.95.3||winget|\n", table);
            Assert.DoesNotContain("7zip.7zip", table);
        }

        [Fact]
        public void SearchReturnsMatchingRowsOrEmpty()
        {
            Assert.Equal("Name|Id|Version|Source|\nMozilla Firefox (x64 en-US)|Mozilla.Firefox|133.0|winget|\n", WingetClient.GetSoftwareData("search firefox"));
            // With no match, the result is empty rather than a lone header row.
            Assert.Equal("", WingetClient.GetSoftwareData("search nothing-matches-this"));
        }

        [Fact]
        public void InstallEchoesWingetAndTheListThenHoldsThePackage()
        {
            Assert.EndsWith("\nSuccessfully installed\n", WingetClient.DoSoftwareDataAction("install --id 7zip.7zip"));
            // The install changed the stub's state file, so the list now reports the package.
            Assert.Contains("\n7-Zip 24.08 (x64)|7zip.7zip|24.08||winget|\n", WingetClient.GetSoftwareData("list"));
            FloodStandardErrorFirst();
            Assert.EndsWith("\nSuccessfully installed\n", Within30Seconds(() => WingetClient.DoSoftwareDataAction("upgrade --id Mozilla.Firefox")));
        }
    }
}

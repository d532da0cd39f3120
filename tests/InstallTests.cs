/*
 * Drives SetupProgram.Install and the built setup executable from a folder tree found by walking
 * up from the test binaries, and records each progress callback as "value|text". Some tests write
 * a shell script named powershell.exe into a fresh temp folder, so the install's script step
 * prints chosen lines or fails. Leftover checks compare the temp folders matching
 * CastScreen-Setup-* before and after a run, so each test expects the install to delete any such
 * folder it creates. InstallFrom changes the process-wide working directory, so these tests depend
 * on the disabled parallelization below.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// Windows Forms under Mono is single-threaded, and the install tests change the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InstallTests
{
    // The folder of stand-ins for Windows, from which the setup runs here.
    internal static readonly string Stubs = FindStubs();

    /// <summary>
    /// Walks from the test output folder through each parent until one holds
    /// stubs/WindowsPowerShell, and returns that stubs folder. Reaching the root without a match
    /// throws, which makes the static field fail to initialize.
    /// </summary>
    private static string FindStubs()
    {
        for (DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs", "WindowsPowerShell")))
                return Path.Combine(folder.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }

    private static string[] Leftovers()
    {
        return Directory.GetDirectories(Path.GetTempPath(), "CastScreen-Setup-*");
    }

    // Runs the install from a folder whose powershell.exe is a double that runs the given commands.
    private static List<string> InstallWith(string commands)
    {
        string folder = Path.Combine(Path.GetTempPath(), "castscreen-double-" + Guid.NewGuid().ToString("N"));
        string powershell = Path.Combine(folder, "WindowsPowerShell", "v1.0", "powershell.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(powershell));
        // The shebang lets the system run the file as a shell script despite its .exe name, and
        // the trailing newline ends the last command.
        File.WriteAllText(powershell, "#!/bin/sh\n" + commands + "\n");
        // Without the execute bit the script could not be started; waiting makes sure the mode is
        // set before the install launches it.
        Process.Start("chmod", "+x \"" + powershell + "\"").WaitForExit();
        return InstallFrom(folder);
    }

    // Runs the install from the given working folder and returns its progress as value|text.
    private static List<string> InstallFrom(string folder)
    {
        Environment.CurrentDirectory = folder;
        List<string> steps = new List<string>();
        // The callback only appends, so the list keeps the order in which the install reported
        // progress.
        SetupProgram.Install(true, true, (value, text) => steps.Add(value + "|" + text));
        return steps;
    }

    [Fact]
    public void InstallRunsTheScriptStepsAndRemovesItsFolder()
    {
        string[] before = Leftovers();
        List<string> steps = InstallFrom(Stubs);
        Assert.Equal(new[]
        {
            "0|Extracting installation files...",
            "15|Preparing Windows installation...",
            "20|Verifying installation files...",
            "35|Closing the previous version...",
            "50|Installing CastScreen...",
            "75|Registering the context menu...",
            "90|Creating shortcuts...",
            "100|Installation complete.",
        }, steps);
        // Equal arrays show that the run left no new CastScreen-Setup-* folder behind.
        Assert.Equal(before, Leftovers());
    }

    [Fact]
    public void SilentSetupExitsWithZero()
    {
        // Runs the compiled setup assembly itself with /silent; UseShellExecute false is what
        // makes WorkingDirectory the started process's working folder.
        ProcessStartInfo info = new ProcessStartInfo(typeof(SetupProgram).Assembly.Location, "/silent");
        info.WorkingDirectory = Stubs;
        info.UseShellExecute = false;
        using (Process setup = Process.Start(info))
        {
            // The two-minute bound turns a hang into a failed assertion instead of a blocked run.
            Assert.True(setup.WaitForExit(120000));
            Assert.Equal(0, setup.ExitCode);
        }
    }

    [Fact]
    public void ProgressLinesAreClampedKeptWholeOrIgnored()
    {
        // Traced: 150 is clamped to 100 and -5 to 0, and the text after the second bar is kept
        // whole, so "A|B" survives. A non-numeric value, a line with no text and a line without
        // the PROGRESS prefix give no callback.
        List<string> steps = InstallWith(
            "echo 'PROGRESS|150|Past'\necho 'PROGRESS|-5|Below'\necho 'PROGRESS|40|A|B'\n" +
            "echo 'PROGRESS|x|Bad'\necho 'PROGRESS|60'\necho 'Plain output'");
        Assert.Equal(new[]
        {
            "0|Extracting installation files...",
            "15|Preparing Windows installation...",
            "100|Past",
            "0|Below",
            "40|A|B",
        }, steps);
    }

    [Fact]
    public void FailedScriptRaisesItsOutputAndRemovesTheFolder()
    {
        // Forces English so that the message begins with the English prefix checked below.
        SetupLanguage.Thai = false;
        string[] before = Leftovers();
        // The nonzero exit fails the install, and the exception message must carry both the
        // script's standard output and its standard error.
        Exception error = Assert.ThrowsAny<Exception>(
            () => InstallWith("echo 'PROGRESS|20|Step'\necho 'Access denied' >&2\nexit 3"));
        Assert.StartsWith("Installation failed", error.Message);
        Assert.Contains("PROGRESS|20|Step", error.Message);
        Assert.Contains("Access denied", error.Message);
        Assert.Equal(before, Leftovers());
    }
}

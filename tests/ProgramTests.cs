/*
 * Tests Program.exe end to end by running it under mono with the installshield, proxy or an
 * unknown verb and checking its exit code. They also check the arguments that scripts it launched
 * wrote to disk, and that an expected message box appears. Run starts the process and dismisses
 * any box. WriteScript makes an executable script whose arguments RecordedArgs later waits for.
 * Proxy tests create files under fixed root paths and delete them in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The proxy tests share the config file under /usr/share and the folder /:, and the boxes share titles.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    /// <summary>
    /// Climbs four levels from the test output folder into the src build output, so Program.exe
    /// must already be built for Debug and net48.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin/Debug/net48/Program.exe"));
    const string ConfigDir = "/usr/share/Hi-Rez Studios";
    const string Launcher = "ZenleFenLauncherUI.exe";

    // Runs Program.exe under mono as a user would; when a box title is given, waits for that box and dismisses it.
    static int Run(string? boxTitle, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { ArgumentList = { Exe } };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["MONO_IOMAP"] = "all";
        using var program = Process.Start(info)!;
        if (boxTitle != null)
        {
            // --sync blocks until a window whose whole title matches exists, then sends Return to
            // the first match. timeout ends the search after 30 seconds, so a missing box fails
            // with a nonzero exit code instead of hanging.
            using var xdotool = Process.Start("timeout", new[] { "30", "xdotool", "search", "--sync",
                "--name", "^" + boxTitle + "$", "key", "--window", "%1", "Return" });
            xdotool.WaitForExit();
            Assert.Equal(0, xdotool.ExitCode);
        }
        bool exited = program.WaitForExit(30000);
        // Killing before the assertion keeps a hung program from outliving the failed test.
        if (!exited) program.Kill();
        Assert.True(exited, "Program.exe did not exit");
        return program.ExitCode;
    }

    // A script that writes the arguments it got, one a line, to <script>.args and exits with the given code.
    static string WriteScript(string dir, string name, int exitCode)
    {
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, name);
        // The arguments go to a .tmp file first and are then moved, so the .args file appears
        // complete. printf puts each argument on its own line, so "b c" stays one line.
        File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\"; mv \"$0.tmp\" \"$0.args\"\nexit " + exitCode + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    // The arguments a script recorded; the launcher is started without waiting, so they are awaited.
    static string RecordedArgs(string script)
    {
        // Polls for up to 100 × 100 ms = 10 s. If the file never appears, ReadAllText throws and
        // the test fails. Trim drops the final newline.
        for (int i = 0; i < 100 && !File.Exists(script + ".args"); i++) Thread.Sleep(100);
        return File.ReadAllText(script + ".args").Trim();
    }

    static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void InstallShieldRunsInstallerWithArgumentsAndReturnsItsExitCode()
    {
        string installer = WriteScript(TempDir(), "setup", 7);
        // "b c" recorded on one line shows the argument reached the installer unsplit.
        Assert.Equal(7, Run(null, "installshield", installer, "a", "b c"));
        Assert.Equal("a\nb c", RecordedArgs(installer));
    }

    [Fact]
    public void InstallShieldShowsBoxWhenInstallerCannotStart()
    {
        Assert.Equal(255, Run("Hi-Rez/Steam Interface", "installshield", "/nonexistent/setup"));
    }

    [Fact]
    public void UnknownVerbShowsInvalidArgumentsBox()
    {
        Assert.Equal(255, Run("Error", "uninstall"));
    }

    [Fact]
    public void ProxyStartsLauncherNamedInAppSettingsWithoutProxyArguments()
    {
        string launcher = WriteScript(TempDir(), Launcher, 0);
        Directory.CreateDirectory(ConfigDir + "/HiPatchService");
        // A ServiceEXEDirectory outside appSettings points at an empty folder, so the test passes
        // only if the key under appSettings is used.
        File.WriteAllText(ConfigDir + "/HiPatchService/HiPatchService.config",
            "<configuration><other><add key=\"ServiceEXEDirectory\" value=\"" + TempDir() + "\"/></other>" +
            "<appSettings><add key=\"ServiceEXEDirectory\" value=\"" + Path.GetDirectoryName(launcher) + "\"/>" +
            "</appSettings></configuration>");
        try
        {
            // The proxy verb itself must not be forwarded, and "one two" must stay one argument.
            Assert.Equal(0, Run(null, "proxy", "-game", "one two"));
            Assert.Equal("-game\none two", RecordedArgs(launcher));
        }
        finally { Directory.Delete(ConfigDir, true); }
    }

    [Fact]
    public void ProxyFindsLauncherInProgramFilesWithoutConfig()
    {
        string launcher = WriteScript("/:/Program Files/Hi-Rez Studios", Launcher, 0);
        try
        {
            Assert.Equal(0, Run(null, "proxy", "x"));
            Assert.Equal("x", RecordedArgs(launcher));
        }
        finally { Directory.Delete("/:", true); }
    }

    [Fact]
    public void ProxyShowsBoxWhenLauncherIsNowhere()
    {
        // Even with no launcher, the expected exit code is 0 once the box is dismissed.
        Assert.Equal(0, Run("Hi-Rez/Steam Interface", "proxy", "x"));
    }
}

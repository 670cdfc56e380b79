/*
 * Starts the built JalvivexUpdater as a child process on fake launcher folders and checks its exit
 * code and the files it leaves behind. Each fake folder holds a version.txt that marks which copy
 * is in place and a launcher.sh that exits with a chosen code. RunUpdater passes the id of a
 * process that has already ended as --pid. The tests then cover a swap that succeeds, a rollback
 * when the new launcher fails, and a missing --target.
 */
using System.Diagnostics;

namespace Jalvivex.Tests;

/// <summary>JalvivexUpdater run as LauncherUpdater.HandOff runs it, on folders made here.</summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jalvivex-updater-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Only the owner gets read, write and execute on the script, which is enough for the updater
    /// to run it as the relaunch command.
    /// </summary>
    private string Folder(string name, int exitCode, string version)
    {
        var folder = Path.Combine(_dir, name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "version.txt"), version);
        var launcher = Path.Combine(folder, "launcher.sh");
        File.WriteAllText(launcher, $"#!/bin/sh\nexit {exitCode}\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }

    private static int RunUpdater(params string[] arguments)
    {
        // Running true and waiting for it gives a process id that has already ended, so the
        // updater is never handed a live process to wait on.
        var exited = Process.Start("true")!;
        exited.WaitForExit();
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "JalvivexUpdater")) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in arguments.Append("--pid=" + exited.Id)) start.ArgumentList.Add(argument);
        using var updater = Process.Start(start)!;
        // Reading all output before WaitForExit keeps a full stdout pipe from blocking the child
        // while the test waits for it to exit.
        updater.StandardOutput.ReadToEnd();
        updater.WaitForExit();
        return updater.ExitCode;
    }

    [Fact]
    public void SuccessfulUpdateReplacesTheFolderAndRemovesBackupAndSource()
    {
        var target = Folder("launcher", 0, "1.0");
        var source = Folder("staged", 0, "2.0");

        var code = RunUpdater("--source=" + source, "--target=" + target, "--relaunch=" + Path.Combine(target, "launcher.sh"));

        Assert.Equal(0, code);
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(target, "version.txt")));
        Assert.False(Directory.Exists(target + ".ancien"));
        Assert.False(Directory.Exists(source));

        // A staged file that can't be deleted leaves the update done.
        source = Folder("staged-verrouille", 0, "3.0");
        // chattr +i makes version.txt immutable, so deleting the staged source fails. The update
        // must still report 0.
        Process.Start("chattr", ["+i", Path.Combine(source, "version.txt")]).WaitForExit();
        code = RunUpdater("--source=" + source, "--target=" + target, "--relaunch=" + Path.Combine(target, "launcher.sh"));
        // Clearing the flag lets Dispose delete the temporary folder afterwards.
        Process.Start("chattr", ["-i", Path.Combine(source, "version.txt")]).WaitForExit();

        Assert.Equal(0, code);
        Assert.Equal("3.0", File.ReadAllText(Path.Combine(target, "version.txt")));
    }

    [Fact]
    public void NewLauncherThatExitsAtOnceBringsTheOldFilesBack()
    {
        var target = Folder("launcher", 0, "1.0");
        // The relaunch path points into the target, which now holds the staged launcher.sh. It
        // exits 7 at once, so the updater restores the 1.0 files and returns 1.
        var source = Folder("staged", 7, "2.0");

        var code = RunUpdater("--source=" + source, "--target=" + target, "--relaunch=" + Path.Combine(target, "launcher.sh"));

        Assert.Equal(1, code);
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(target, "version.txt")));
    }

    [Fact]
    public void MissingTargetEndsWithCode4()
    {
        var source = Folder("staged", 0, "2.0");

        // No --target argument is given, and the updater ends with exit code 4.
        Assert.Equal(4, RunUpdater("--source=" + source, "--relaunch=" + Path.Combine(source, "launcher.sh")));
    }
}

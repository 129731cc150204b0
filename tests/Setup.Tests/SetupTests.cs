/*
 * Integration tests that launch the built installer under mono inside a throwaway home folder,
 * then inspect the files, start script, shortcut and mono registry entries it leaves behind. Each
 * test gets its own temp folder from a field initializer and Dispose deletes it. Run returns exit
 * code, stdout and stderr. Packed is the bin build and Bare the obj build, which the last test
 * expects to fail with a marker error.
 */
using System.Diagnostics;

// Runs the real Setup.exe under mono as a user would: a fresh folder as working directory and HOME, stubs/ first on PATH.
public class SetupTests : IDisposable
{
    /// <summary>
    /// Climbs five directories from the test output folder to the repository root, so every path
    /// below depends on the test assembly sitting at that depth.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string Packed = Path.Combine(Root, "src/DORA/StubMainEntry/bin/Debug/net48/Setup.exe");
    static readonly string Bare = Path.Combine(Root, "src/DORA/StubMainEntry/obj/Debug/net48/Setup.exe");

    /// <summary>
    /// xUnit builds a new instance for each test, so no two tests share a folder.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("dora-").FullName;
    string InstallRoot => Path.Combine(home, ".local/share/AI Assurance/DORA");
    string Shortcut => Path.Combine(home, "AI Assurance/DORA Workbench.lnk");
    /// <summary>
    /// Mono keeps CurrentUser registry keys as folders under HOME, each with a values.xml that the
    /// tests read.
    /// </summary>
    string UninstallKey => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/pellelix-dora");

    public void Dispose() => Directory.Delete(home, true);

    (int Code, string Out, string Err) Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = home, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(exe);
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["HOME"] = home;
        // Without this variable the install root falls under HOME/.local/share, which InstallRoot
        // assumes.
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + psi.Environment["PATH"];
        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read, so neither full pipe can stall
        // the child.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    [Fact]
    public void InstallExtractsPayloadWritesScriptsShortcutAndUninstallEntry()
    {
        Directory.CreateDirectory(InstallRoot);
        // A stale file in the old folder shows that installing clears the previous contents.
        File.WriteAllText(Path.Combine(InstallRoot, "left-over.txt"), "from an earlier install");

        var (code, output, err) = Run(Packed);

        Assert.True(code == 0, err);
        Assert.EndsWith("Done.", output.Trim());
        Assert.True(File.Exists(Path.Combine(InstallRoot, "src/server.js")));
        Assert.False(File.Exists(Path.Combine(InstallRoot, "left-over.txt")));
        var startBat = File.ReadAllText(Path.Combine(InstallRoot, "start.bat"));
        Assert.Contains("4202", startBat);
        Assert.Contains(@"src\server.js", startBat);
        Assert.True(File.Exists(Path.Combine(InstallRoot, "uninstall.cmd")));
        var values = File.ReadAllText(Path.Combine(UninstallKey, "values.xml"));
        Assert.Contains(">DORA Workbench<", values);
        Assert.Contains(InstallRoot, values);
        Assert.Contains(Path.Combine(InstallRoot, "start.bat"), File.ReadAllText(Shortcut));
    }

    [Fact]
    public void ReinstallFailsOnTheDeleteWhenAnOldFileCannotBeRemoved()
    {
        Assert.Equal(0, Run(Packed, "/S").Code);
        var held = Path.Combine(InstallRoot, "src/server.js");
        // An immutable flag makes deleting the old file fail. The finally block clears it again so
        // Dispose can remove the folder.
        Process.Start("chattr", ["+i", held]).WaitForExit();
        try
        {
            var (code, _, err) = Run(Packed);

            Assert.Equal(1, code);
            Assert.Contains("Setup failed: Directory not empty", err);
        }
        finally { Process.Start("chattr", ["-i", held]).WaitForExit(); }
    }

    [Fact]
    public void SilentInstallPrintsNothing()
    {
        var (code, output, err) = Run(Packed, "/S");

        Assert.True(code == 0, err);
        Assert.Equal("", output);
        Assert.True(File.Exists(Path.Combine(InstallRoot, "src/server.js")));
    }

    [Fact]
    public void UninstallRemovesFolderShortcutAndRegistryKey()
    {
        Assert.Equal(0, Run(Packed, "/S").Code);

        var (code, output, _) = Run(Packed, "/UNINSTALL");

        Assert.Equal(0, code);
        Assert.Contains("Uninstalled DORA Workbench", output);
        Assert.False(Directory.Exists(InstallRoot));
        Assert.False(File.Exists(Shortcut));
        Assert.False(Directory.Exists(UninstallKey));
    }

    [Fact]
    public void StubWithoutPayloadFailsAndInstallsNothing()
    {
        // The obj build is expected to fail with a marker error and create no install folder.
        var (code, _, err) = Run(Bare);

        Assert.Equal(1, code);
        Assert.Contains("Setup failed: Marker not found; corrupt Setup.exe", err);
        Assert.False(Directory.Exists(InstallRoot));
    }
}

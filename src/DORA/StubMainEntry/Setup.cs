/*
 * Installs a bundled app from a ZIP appended to the running executable: Main parses switches,
 * reads the payload from the file's own tail, wipes and recreates a per-user folder under local
 * application data, and unpacks the ZIP there through a temporary file. It then writes a launcher
 * batch file, an uninstall script, a Start Menu shortcut and a per-user uninstall registry entry,
 * in that order. The registry step comes last because it measures the unpacked folder. Passing
 * /UNINSTALL skips all of this and removes the shortcut, registry key and folder instead. The exit
 * code is 0 on success and 1 on any caught exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;

internal class Setup
{
    const string Product = "DORA";
    const string Port = "4202";
    const string AppTitle = "DORA Workbench";
    const string Marker = "AAIAUDIT_SFX_ZIP_V1";

    static int Main(string[] args)
    {
        var silent = false;
        var uninstall = false;
        // Switches match case-insensitively and in any order, and unknown arguments are ignored;
        // the silent switches only suppress console output.
        foreach (var arg in args)
        {
            var u = arg.ToUpperInvariant();
            if (u == "/S" || u == "/SILENT" || u == "/VERYSILENT" || u == "/Q") silent = true;
            if (u == "/UNINSTALL") uninstall = true;
        }

        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AI Assurance", Product);

        if (uninstall) return DoUninstall(installRoot, silent);

        try
        {
            if (!silent)
            {
                Console.WriteLine("AI Assurance Setup");
                Console.WriteLine("Installing " + AppTitle + " ...");
            }

            var zipBytes = ExtractAppendedZip();
            if (Directory.Exists(installRoot))
            {
                // A failed delete is tolerated only if the folder ended up empty; if any entry
                // remains, the exception reaches the outer catch and setup returns 1.
                try { Directory.Delete(installRoot, true); } catch { if (Directory.GetFileSystemEntries(installRoot).Length > 0) throw; }
            }
            Directory.CreateDirectory(installRoot);

            // The GUID suffix gives each run its own temporary name, so concurrent runs or
            // leftovers cannot collide; the finally block removes the file even when extraction
            // throws.
            var tempZip = Path.Combine(Path.GetTempPath(), "aia-" + Product + "-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(tempZip, zipBytes);
            try
            {
                ZipFile.ExtractToDirectory(tempZip, installRoot);
            }
            finally
            {
                try { File.Delete(tempZip); } catch { }
            }

            var startBat = Path.Combine(installRoot, "start.bat");
            WriteStartBat(startBat, Port);
            WriteUninstallCmd(installRoot);
            CreateShortcut(installRoot);
            WriteUninstallRegistry(installRoot);

            if (!silent)
            {
                Console.WriteLine("Installed to: " + installRoot);
                Console.WriteLine("Start Menu: AI Assurance\\" + AppTitle);
                Console.WriteLine("URL after start: http://localhost:" + Port);
                Console.WriteLine("Done.");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Setup failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Expects the file to end in [zip bytes][ASCII marker][8-byte length], with the length decoded
    /// by BitConverter in machine byte order. For a 1,000,000-byte file with the 19-character
    /// marker, tailLen is 27, and a stored length of 900,000 puts the ZIP at offset 1,000,000 - 27
    /// - 900,000 = 99,973.
    /// </summary>
    static byte[] ExtractAppendedZip()
    {
        var exe = System.Reflection.Assembly.GetEntryAssembly().Location;
        using (var fs = File.OpenRead(exe))
        {
            var fileLen = fs.Length;
            var markerBytes = Encoding.ASCII.GetBytes(Marker);
            var tailLen = markerBytes.Length + 8;
            // The file must hold at least the tail plus one payload byte.
            if (fileLen < tailLen + 1)
                throw new Exception("Corrupt installer");

            fs.Seek(fileLen - tailLen, SeekOrigin.Begin);
            var marker = new byte[markerBytes.Length];
            if (fs.Read(marker, 0, marker.Length) != marker.Length)
                throw new Exception("Read marker failed");
            for (var i = 0; i < markerBytes.Length; i++)
            {
                if (marker[i] != markerBytes[i])
                    throw new Exception("Marker not found; corrupt Setup.exe");
            }

            var lenBytes = new byte[8];
            if (fs.Read(lenBytes, 0, 8) != 8)
                throw new Exception("Read size failed");
            var zipLen = BitConverter.ToInt64(lenBytes, 0);
            // Bounds the length before allocating; a length that passes here but would start
            // before byte 0 is caught by the offset check.
            if (zipLen < 1 || zipLen > fileLen)
                throw new Exception("Invalid zip length");

            var zipStart = fileLen - tailLen - zipLen;
            if (zipStart < 0) throw new Exception("Invalid zip offset");
            fs.Seek(zipStart, SeekOrigin.Begin);
            var zip = new byte[zipLen];
            var read = 0;
            // Stream.Read may return fewer bytes than requested, so it loops until the buffer is
            // full; a zero return means the file ended early.
            while (read < zip.Length)
            {
                var n = fs.Read(zip, read, zip.Length - read);
                if (n <= 0) throw new Exception("Truncated zip payload");
                read += n;
            }
            // ZIP records begin with the bytes "PK", so only this signature is checked, not the
            // archive's structure.
            if (zip.Length < 4 || zip[0] != 0x50 || zip[1] != 0x4B)
                throw new Exception("Payload is not a ZIP");
            return zip;
        }
    }

    /// <summary>
    /// The generated launcher prefers runtime\node.exe inside the install folder and falls back to
    /// node on PATH. It force-kills whatever netstat lists as listening on the port, then runs
    /// src\server.js.
    /// </summary>
    static void WriteStartBat(string path, string port)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("cd /d \"%~dp0\"");
        sb.AppendLine("set \"NODE=\"");
        sb.AppendLine("if exist \"%~dp0runtime\\node.exe\" set \"NODE=%~dp0runtime\\node.exe\"");
        sb.AppendLine("if not defined NODE set \"NODE=node\"");
        // Column 5 of netstat -ano is the owning PID; %% and ^| are the escapes needed inside a
        // batch file's for command.
        sb.AppendLine("for /f \"tokens=5\" %%p in ('netstat -ano ^| findstr /R /C\":" + port + " .*LISTENING\"') do (");
        sb.AppendLine("  echo Stopping existing process %%p on port " + port + "...");
        sb.AppendLine("  taskkill /PID %%p /F >nul 2>&1");
        sb.AppendLine(")");
        sb.AppendLine("echo Starting " + Product + " at http://localhost:" + port);
        sb.AppendLine("\"%NODE%\" src\\server.js");
        File.WriteAllText(path, sb.ToString());
    }

    static void WriteUninstallCmd(string installRoot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("echo Uninstalling " + AppTitle + "...");
        sb.AppendLine("powershell -NoProfile -ExecutionPolicy Bypass -Command \"$s=[Environment]::GetFolderPath('Programs'); $p=Join-Path $s 'AI Assurance\\DORA Workbench.lnk'; if(Test-Path $p){Remove-Item $p -Force}; Remove-Item 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PelleLix-DORA' -Recurse -Force -ErrorAction SilentlyContinue\"");
        // The prompt leaves the install folder before rd, since the script itself runs from inside
        // the folder being removed.
        sb.AppendLine("cd /d \"%TEMP%\"");
        sb.AppendLine("rd /s /q \"" + installRoot + "\"");
        sb.AppendLine("echo Done.");
        File.WriteAllText(Path.Combine(installRoot, "uninstall.cmd"), sb.ToString());
    }

    static void CreateShortcut(string installRoot)
    {
        var sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AI Assurance");
        Directory.CreateDirectory(sm);
        var lnk = Path.Combine(sm, AppTitle + ".lnk");
        var target = Path.Combine(installRoot, "start.bat");
        // Values are doubled on single quotes because each sits in a PowerShell single-quoted
        // literal, where '' is the only escape.
        var ps = "$ws=New-Object -ComObject WScript.Shell; $s=$ws.CreateShortcut('" + lnk.Replace("'", "''") + "'); $s.TargetPath='" + target.Replace("'", "''") + "'; $s.WorkingDirectory='" + installRoot.Replace("'", "''") + "'; $s.WindowStyle=1; $s.Description='" + AppTitle.Replace("'", "''") + "'; $s.Save()";
        var psi = new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -ExecutionPolicy Bypass -Command " + ps, UseShellExecute = false, CreateNoWindow = true };
        using (var p = Process.Start(psi))
        {
            // Waits at most 20 seconds and never checks the exit code, so setup continues either
            // way.
            if (p != null) p.WaitForExit(20000);
        }
    }

    static void WriteUninstallRegistry(string installRoot)
    {
        var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelleLix-DORA";
        using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
        {
            key.SetValue("DisplayName", AppTitle);
            key.SetValue("Publisher", "AI Assurance");
            key.SetValue("InstallLocation", installRoot);
            key.SetValue("DisplayVersion", "2.0.0");
            // Quoting keeps a path with spaces as one command when the installed-programs list
            // runs it.
            key.SetValue("UninstallString", "\"" + Path.Combine(installRoot, "uninstall.cmd") + "\"");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
            try
            {
                // EstimatedSize is in kilobytes, so 5,242,880 bytes becomes 5,120; the result is
                // clamped to fit a DWORD, and any error leaves the entry without a size.
                var sz = DirSize(new DirectoryInfo(installRoot)) / 1024;
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sz), RegistryValueKind.DWord);
            }
            catch { }
        }
    }

    /// <summary>
    /// A directory it cannot list adds only what was summed before the error, so the total may
    /// undercount but the method does not throw.
    /// </summary>
    static long DirSize(DirectoryInfo d)
    {
        long s = 0;
        try
        {
            foreach (var f in d.GetFiles()) s += f.Length;
            foreach (var c in d.GetDirectories()) s += DirSize(c);
        }
        catch { }
        return s;
    }

    /// <summary>
    /// Does its removals directly instead of running uninstall.cmd. A missing key is tolerated
    /// because throwOnMissingSubKey is false, and the shortcut and folder are checked before
    /// deleting, so a repeat run still returns 0.
    /// </summary>
    static int DoUninstall(string installRoot, bool silent)
    {
        try
        {
            var sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AI Assurance");
            var lnk = Path.Combine(sm, AppTitle + ".lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
            var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelleLix-DORA";
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            if (Directory.Exists(installRoot)) Directory.Delete(installRoot, true);
            if (!silent) Console.WriteLine("Uninstalled " + AppTitle);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}

/*
 * Runs a Java GUI that ships inside this executable. Main copies the embedded jar to a fixed
 * folder under the user's temp directory when the jar is missing or older than the executable,
 * asks FindJava for a java.exe, then starts the jar with fixed VM options and waits for it to
 * exit. A failure at any of these stages shows a message box and returns exit code 1; otherwise
 * Main returns the Java process's exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

class TalePainterLauncher
{
    [STAThread]
    static int Main(string[] args)
    {
        // Determine the directory containing the executable
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        // The folder name is fixed, so every run of this executable by the same user shares the
        // same extracted jar.
        string tempDir = Path.Combine(Path.GetTempPath(), "TalePainter");
        string jarPath = Path.Combine(tempDir, "TPGUI-full.jar");

        // Extract JAR to temp folder if not there or outdated
        try
        {
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            // The jar is re-extracted only on timestamps, never by comparing contents: if the
            // executable's write time is later than the jar's, the jar counts as stale.
            bool needExtract = !File.Exists(jarPath);
            if (!needExtract)
            {
                // Check if the JAR in our exe is newer
                var exeTime = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
                var jarTime = File.GetLastWriteTime(jarPath);
                if (exeTime > jarTime)
                    needExtract = true;
            }

            if (needExtract)
            {
                var assembly = Assembly.GetExecutingAssembly();
                // A null stream means no manifest resource has this exact name; that is reported
                // as a corrupted executable rather than thrown.
                using (Stream resourceStream = assembly.GetManifestResourceStream("TPGUI"))
                {
                    if (resourceStream == null)
                    {
                        MessageBox.Show(
                            "The JAR resource is missing from the executable.\n" +
                            "The file may be corrupted.",
                            "TalePainter - Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return 1;
                    }

                    // The copy goes to a part file that takes the jar's name only once complete, so
                    // an interrupted extraction leaves no truncated jar to be taken as current.
                    // FileMode.Create truncates a part file left by such a run.
                    string partPath = jarPath + ".part";
                    using (var fileStream = new FileStream(partPath, FileMode.Create, FileAccess.Write))
                    {
                        // Copies in 80 KB chunks until Read returns 0, so a resource of any size
                        // is written without loading it all into memory.
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = resourceStream.Read(buffer, 0, buffer.Length)) > 0)
                            fileStream.Write(buffer, 0, read);
                    }
                    // File.Move throws if the destination exists, so any stale jar is removed
                    // first; deleting a missing file does not throw.
                    File.Delete(jarPath);
                    File.Move(partPath, jarPath);
                }
            }
        }
        catch (Exception ex)
        {
            // Any I/O failure in this block, including one during the delete or move, ends the
            // launch with exit code 1.
            MessageBox.Show(
                "Failed to extract application data:\n\n" + ex.Message,
                "TalePainter - Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        // Find java
        string javaPath = FindJava(exeDir);
        // FindJava returns null only after all four of its lookups have failed.
        if (javaPath == null)
        {
            MessageBox.Show(
                "Java not found!\n\n" +
                "The bundled 'jre' folder is missing and no system Java was detected.\n\n" +
                "Please place a 'jre' folder next to TalePainter.exe or install JDK 17 from:\n" +
                "https://learn.microsoft.com/en-us/java/openjdk/download",
                "TalePainter - Java Required",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return 1;
        }

        // Build arguments
        string wpThreads = Environment.GetEnvironmentVariable("WP_MAX_THREADS") ?? "1";
        
        // Entries are joined with spaces into a single command line, so an entry may hold more
        // than one token. The jar path is quoted because the temp path can contain spaces.
        string[] vmArgs =
        {
            "--add-opens java.desktop/sun.swing=ALL-UNNAMED",
            "--add-opens java.desktop/javax.swing.plaf.basic=ALL-UNNAMED",
            "--add-opens java.desktop/java.awt=ALL-UNNAMED",
            "--add-opens java.desktop/sun.awt=ALL-UNNAMED",
            "--add-opens java.base/java.lang=ALL-UNNAMED",
            "-Dorg.pepsoft.worldpainter.classifier=hytale",
            "-Dorg.pepsoft.worldpainter.threads=" + wpThreads,
            "-Xmx10G",
            "-jar \"" + jarPath + "\""
        };

        var startInfo = new ProcessStartInfo
        {
            FileName = javaPath,
            Arguments = string.Join(" ", vmArgs),
            WorkingDirectory = exeDir,
            UseShellExecute = false
        };

        try
        {
            var process = Process.Start(startInfo);
            // The launcher blocks until Java exits so that it can pass on Java's exit code.
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to start TalePainter:\n\n" + ex.Message,
                "TalePainter - Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Checks four places in order and returns the first java.exe that exists: a jre folder beside
    /// the exe, JAVA_HOME, the PATH, then vendor folders under Program Files.
    /// </summary>
    static string FindJava(string exeDir)
    {
        // 1. Check bundled JRE next to exe
        string bundled = Path.Combine(exeDir, "jre", "bin", "java.exe");
        if (File.Exists(bundled))
            return bundled;

        // 2. Check JAVA_HOME
        string javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(javaHome))
        {
            string fromEnv = Path.Combine(javaHome, "bin", "java.exe");
            if (File.Exists(fromEnv))
                return fromEnv;
        }

        // 3. Check PATH
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "where",
                Arguments = "java",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var proc = Process.Start(startInfo);
            // Only the first line is read; where lists its matches in PATH order.
            string result = proc.StandardOutput.ReadLine();
            proc.WaitForExit();
            // where exits with a nonzero code when nothing matches, and the path is checked on
            // disk before it is accepted.
            if (proc.ExitCode == 0 && !string.IsNullOrEmpty(result) && File.Exists(result.Trim()))
                return result.Trim();
        }
        catch { }

        // 4. Check common install paths
        string[] searchDirs =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Java"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Eclipse Adoptium"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zulu"),
        };

        foreach (var searchDir in searchDirs)
        {
            if (!Directory.Exists(searchDir))
                continue;
            try
            {
                // Folders sort by the Java version in their names (the first number, or the one
                // after "1." as in "jdk1.8.0_301"), newest first, so "jdk-21" is tried before
                // "jdk-17" and both before "jdk-8"; names sort descending within a version.
                foreach (var dir in Directory.GetDirectories(searchDir)
                    .OrderByDescending(d => int.Parse(
                        "0" + Regex.Match(Path.GetFileName(d), @"(?:1\.)?(\d+)").Groups[1].Value))
                    .ThenByDescending(d => d))
                {
                    string candidate = Path.Combine(dir, "bin", "java.exe");
                    // The first folder in the sorted order that contains bin\java.exe wins, even
                    // if a later folder would also qualify.
                    if (File.Exists(candidate))
                        return candidate;
                }
            }
            catch { }
        }

        return null;
    }
}

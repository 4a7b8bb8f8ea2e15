/*
 * Runs the built launcher under mono in a fresh temporary folder and checks what it does from
 * outside: its exit code, its output, the jar it extracts and the arguments it passes to java. Run
 * clears JAVA_HOME and WP_MAX_THREADS and then applies only the variables a test passes, so
 * inherited settings cannot pick the java or the thread count. FakeJava writes shell scripts named
 * java.exe that record how they were called and exit 3, so a test can read which java the launcher
 * chose. ExtractedJar finds the one extracted jar and checks where it was placed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Each test starts the built launcher under mono, as a user does, with a fresh TMPDIR as its
// current folder (where the install folders are looked for under Mono).
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public class LauncherTests
{
    /// <summary>
    /// AppContext.BaseDirectory ends in a separator, so four parent steps from the test's output
    /// folder, such as tests/bin/Debug/&lt;framework&gt;/, reach the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/Program.exe");

    static (int Code, string Output) Run(string tmp, string exe, params (string Name, string Value)[] env)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, WorkingDirectory = tmp };
        info.ArgumentList.Add(exe);
        info.Environment["TMPDIR"] = tmp;
        info.Environment.Remove("JAVA_HOME");
        info.Environment.Remove("WP_MAX_THREADS");
        foreach (var (name, value) in env)
            info.Environment[name] = value;
        using var process = Process.Start(info)!;
        // Output is read to the end before waiting, so a child that fills the pipe cannot block
        // while the test waits for it to exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // The jar that the launcher extracted, in a folder of its own under TMPDIR.
    static string ExtractedJar(string tmp)
    {
        // Single fails the test if no copy of the jar is found or if more than one is found.
        string jar = Directory.GetFiles(tmp, "TPGUI-full.jar", SearchOption.AllDirectories).Single();
        // The jar's grandparent must be tmp, which means it sits in exactly one subfolder of
        // TMPDIR.
        Assert.Equal(tmp, Path.GetDirectoryName(Path.GetDirectoryName(jar)));
        return jar;
    }

    // A java.exe that writes its own path and its arguments, one a line, to argsFile and exits 3.
    static string FakeJava(string path, string argsFile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // printf writes $0 and then each argument on its own line, so the first line of argsFile
        // is the path of the script the launcher ran.
        File.WriteAllText(path, $"#!/bin/sh\nprintf '%s\\n' \"$0\" \"$@\" > '{argsFile}'\nexit 3\n");
        // Without the execute bit the launcher could not start the script.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void StartsTheCarriedApplicationWithMainsArguments()
    {
        string tmp = Directory.CreateTempSubdirectory().FullName;
        var jre = ("JAVA_HOME", Path.Combine(Root, "stubs/jre"));

        var (code, output) = Run(tmp, Exe, jre);

        Assert.Equal(0, code);
        ExtractedJar(tmp);
        // With WP_MAX_THREADS unset, the thread count reported is 1.
        Assert.Matches(@"classifier=\S+ threads=1 ", output);
        Assert.Contains(" dir=" + Path.GetDirectoryName(Exe), output);
        Assert.Contains("threads=3 ", Run(tmp, Exe, jre, ("WP_MAX_THREADS", "3")).Output);
    }

    [Fact]
    public void FindsJavaBundledThenJavaHomeThenPathThenNewestInstallFolder()
    {
        string tmp = Directory.CreateTempSubdirectory().FullName;
        string args = Path.Combine(tmp, "args");
        string app = Path.Combine(tmp, "app");
        Directory.CreateDirectory(app);
        string exe = Path.Combine(app, "Program.exe");
        File.Copy(Exe, exe);
        // The candidates are listed in their expected order of precedence. Each pass deletes the
        // java that won, so the next run must fall through to the following one.
        string[] order =
        {
            FakeJava(Path.Combine(app, "jre/bin/java.exe"), args),
            FakeJava(Path.Combine(tmp, "home/bin/java.exe"), args),
            FakeJava(Path.Combine(tmp, "path/java.exe"), args),
            FakeJava(Path.Combine(tmp, "Java/jdk-21/bin/java.exe"), args),
        };
        // With jdk-8 present, a plain string sort would rank jdk-8 above jdk-21, so jdk-21 winning
        // means the version numbers are compared as numbers.
        FakeJava(Path.Combine(tmp, "Java/jdk-17/bin/java.exe"), args);
        FakeJava(Path.Combine(tmp, "Java/jdk-8/bin/java.exe"), args);
        string path = Path.Combine(Root, "stubs") + ":" + Path.Combine(tmp, "path") + ":" + Environment.GetEnvironmentVariable("PATH");

        foreach (string java in order)
        {
            var (code, _) = Run(tmp, exe, ("JAVA_HOME", Path.Combine(tmp, "home")), ("PATH", path));

            // Exit code 3 can only come from a fake java, so the launcher returned that java's
            // exit code.
            Assert.Equal(3, code);
            string[] received = File.ReadAllLines(args);
            Assert.Equal(java, received[0]);
            Assert.Contains("-Xmx10G", received);
            Assert.Equal(new[] { "-jar", ExtractedJar(tmp) }, received.TakeLast(2));
            File.Delete(java);
        }
    }

    [Fact]
    public void ReplacesTheExtractedJarOnlyWhenOlderThanTheExecutable()
    {
        string tmp = Directory.CreateTempSubdirectory().FullName;
        string home = Path.Combine(tmp, "home");
        FakeJava(Path.Combine(home, "bin/java.exe"), Path.Combine(tmp, "args"));
        var java = ("JAVA_HOME", home);
        // A run stopped partway through the copy, here by a file-size limit below the jar's size,
        // leaves no truncated jar that the next run takes as current.
        var stopped = new ProcessStartInfo("bash", new[] { "-c", "ulimit -f 1; exec mono \"$0\"", Exe })
            { WorkingDirectory = tmp };
        stopped.Environment["TMPDIR"] = tmp;
        stopped.Environment["MONO_DISABLE_SHARED_AREA"] = "1";
        Process.Start(stopped)!.WaitForExit();
        Run(tmp, Exe, java);
        string jar = ExtractedJar(tmp);
        byte[] carried = File.ReadAllBytes(Path.Combine(Root, "src/obj/TPGUI-full.jar"));
        Assert.Equal(carried, File.ReadAllBytes(jar));
        DateTime exeTime = File.GetLastWriteTimeUtc(Exe);

        // A jar stamped later than the executable must be left as it is, even though its content
        // differs.
        File.WriteAllText(jar, "newer");
        File.SetLastWriteTimeUtc(jar, exeTime.AddMinutes(1));
        Run(tmp, Exe, java);
        Assert.Equal("newer", File.ReadAllText(jar));

        // Once the jar is stamped earlier than the executable, the next run must restore the
        // carried bytes.
        File.SetLastWriteTimeUtc(jar, exeTime.AddMinutes(-1));
        Run(tmp, Exe, java);
        Assert.Equal(carried, File.ReadAllBytes(jar));
    }
}

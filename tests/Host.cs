using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Xunit;

/// <summary>
/// Runs the built helper the way the front end does: `mono ConPtyHost.exe ARGS` with the console
/// stand-in preloaded, JSON lines written to its stdin and read back from its stdout.
/// </summary>
internal sealed class Host : IDisposable {
    public static readonly string Root = FindRoot();
    public static readonly string Stubs = Path.Combine(Root, "stubs");
    private static readonly string Exe = Path.Combine(Root, "src", "bin",
        typeof(Host).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration, "net48", "ConPtyHost.exe");
    private readonly Process process;
    private readonly BlockingCollection<string?> lines = new BlockingCollection<string?>();

    public Host(string directory, params string[] arguments) {
        ProcessStartInfo start = new ProcessStartInfo("mono") {
            WorkingDirectory = directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(Exe);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["LD_PRELOAD"] = Path.Combine(Stubs, "libkernel32.so");
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (sender, line) => lines.Add(line.Data);
        process.Start();
        process.BeginOutputReadLine();
    }

    /// <summary>The login tool stand-in, signing in the given account.</summary>
    public static Host Login(string email) { return new Host(Root, Path.Combine(Stubs, "login-tool.exe"), email); }

    public JsonElement Next() {
        string? line;
        Assert.True(lines.TryTake(out line, TimeSpan.FromSeconds(30)), "the helper printed nothing");
        Assert.NotNull(line);
        return JsonDocument.Parse(line!).RootElement;
    }

    public void Send(string line) { process.StandardInput.Write(line + "\n"); process.StandardInput.Flush(); }

    public void CloseInput() { process.StandardInput.Close(); }

    /// <summary>The exit code, once the helper has ended with nothing printed after the result.</summary>
    public int Exit() {
        string? line;
        Assert.True(lines.TryTake(out line, TimeSpan.FromSeconds(30)), "the helper did not end");
        Assert.Null(line);
        Assert.True(process.WaitForExit(30000));
        return process.ExitCode;
    }

    public void Dispose() {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }

    private static string FindRoot() {
        string directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "stubs", "kernel32.c"))) directory = Path.GetDirectoryName(directory)!;
        return directory;
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// Runs a program of the solution from the test's output folder as a child process, with standard
/// input redirected (so its closing Console.ReadKey() ends it), and returns what it wrote.
/// </summary>
static class ProgramRun
{
    public static string Run(string assemblyName, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);

        using Process process = Process.Start(start);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60000))
        {
            process.Kill(true);
            throw new TimeoutException(assemblyName + " did not end within 60 s:\n" + output.Result);
        }
        return output.Result + error.Result;
    }
}

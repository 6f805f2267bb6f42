using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Welmelio.PegasusFirmwareReprogrammer.Tests
{
  // Runs the built program as its users do, as a separate process, and reads its output and exit
  // code.
  public class ProgrammerToolTests : IDisposable
  {
    private const string UsageLine = "PegasusFirmwareReprogrammer [-pegasus|-bootloader|-goldbootloader] upgradefilename.sup";

    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
      Directory.Delete(folder, true);
    }

    private (int exitCode, string output) Run(string deviceFile, params string[] args)
    {
      var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = folder };
      startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PegasusFirmwareReprogrammer.dll"));
      foreach (string arg in args)
      {
        startInfo.ArgumentList.Add(arg);
      }
      startInfo.Environment.Remove("PEGASUS_DEVICE");
      if (deviceFile != null)
      {
        startInfo.Environment["PEGASUS_DEVICE"] = deviceFile;
      }

      using (Process process = Process.Start(startInfo))
      {
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
      }
    }

    [Theory]
    [InlineData("")]
    [InlineData("-pegasus missing.sup -help")]
    public void HelpPrintsUsage(string args)
    {
      var (exitCode, output) = Run(null, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

      Assert.Contains(UsageLine, output);
      Assert.Equal(0, exitCode);
    }

    [Fact]
    public void InputErrorsPrintErrorAndExitNonZero()
    {
      var (exitCode, output) = Run(null, "-pegasus", "missing.sup");
      Assert.Contains("*Error* : File 'missing.sup' does not exist", output);
      Assert.Equal(255, exitCode);

      File.WriteAllText(Path.Combine(folder, "firmware.sup"), "");
      (exitCode, output) = Run(null, "firmware.sup");
      Assert.Contains("*Error* : Firmware upgrade type not specified", output);
      Assert.Equal(255, exitCode);
    }
  }
}

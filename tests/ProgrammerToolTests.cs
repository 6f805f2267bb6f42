/*
 * Runs the built PegasusFirmwareReprogrammer through dotnet as a child process, in a temporary
 * folder that serves as its working directory and is deleted afterwards. Run sets or clears
 * PEGASUS_DEVICE, so the Welmelio.Pegasus library either finds the device file written by
 * DeviceFile or throws "No Pegasus device connected". UpgradeFile builds an image whose header
 * checksum can be skewed. Each test then checks the printed report, the exit code and, where it
 * matters, the device file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Welmelio.PegasusFirmwareReprogrammer.Tests
{
  // Runs the built program as its users do, as a separate process, and reads its output and exit
  // code.
  public class ProgrammerToolTests : IDisposable
  {
    private const string UsageLine = "PegasusFirmwareReprogrammer [-pegasus|-bootloader|-goldbootloader] upgradefilename.sup";

    private const string Device = "0 0x1a0c0e1e 0x190a0108 0x18050a00";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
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
      // Removing the variable first keeps a value inherited from the test runner out of the child
      // process, so a null deviceFile really means no device.
      startInfo.Environment.Remove("PEGASUS_DEVICE");
      if (deviceFile != null)
      {
        startInfo.Environment["PEGASUS_DEVICE"] = deviceFile;
      }

      using (Process process = Process.Start(startInfo))
      {
        // Reading all of the output before WaitForExit keeps the child from blocking on a full
        // pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
      }
    }

    private string DeviceFile()
    {
      string path = Path.Combine(folder, "pegasus.device");
      File.WriteAllText(path, Device + "\n");
      return path;
    }

    // An upgrade file for the UsbUpgradeDLL stand-in: "PSUP", data length, checksum and version,
    // little-endian, then the data.
    private string UpgradeFile(uint version, int checksumError)
    {
      byte[] data = { 1, 2, 3, 250 };
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      writer.Write(Encoding.ASCII.GetBytes("PSUP"));
      writer.Write(data.Length);
      // The data bytes sum to 256, so a checksumError of 0 gives a valid header and 1 gives 257,
      // which the tool reports as WrongHeaderChecksum.
      writer.Write(data.Sum(value => value) + checksumError);
      writer.Write(version);
      writer.Write(data);
      string path = Path.Combine(folder, "firmware.sup");
      File.WriteAllBytes(path, stream.ToArray());
      return path;
    }

    [Theory]
    [InlineData("")]
    [InlineData("-pegasus missing.sup -help")]
    public void HelpPrintsUsage(string args)
    {
      // The empty case passes no arguments at all; the second case shows that -help wins even when
      // it follows other arguments.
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

      // The file must exist so that the missing upgrade type is reported rather than the missing
      // file; the relative name resolves against the working folder.
      File.WriteAllText(Path.Combine(folder, "firmware.sup"), "");
      (exitCode, output) = Run(null, "firmware.sup");
      Assert.Contains("*Error* : Firmware upgrade type not specified", output);
      Assert.Equal(255, exitCode);
    }

    [Fact]
    public void UpgradeProgramsThePartOfTheModeAndResetsTheDevice()
    {
      string device = DeviceFile();
      var (exitCode, output) = Run(device, "-bootloader", UpgradeFile(0x1c0c0e1e, 0));

      int after = output.IndexOf("Version After");
      Assert.Contains("Bootloader         : " + new DateTime(2001, 9, 10, 1, 8, 0) + " (25.10.1.8)", output.Substring(0, after));
      Assert.Contains("Bootloader         : " + new DateTime(2001, 12, 12, 14, 30, 0) + " (28.12.14.30)", output.Substring(after));
      Assert.Contains("State              : 8 (EndProgram)", output);
      Assert.Equal(0, exitCode);
      // Only the bootloader field takes the image version, and the mode is back at 0 after the
      // reset.
      Assert.Equal("0 0x1a0c0e1e 0x1c0c0e1e 0x18050a00", File.ReadAllText(device).Trim());
    }

    [Fact]
    public void RejectedImageReportsTheHeaderErrorAndExitsNonZero()
    {
      var (exitCode, output) = Run(DeviceFile(), "-pegasus", UpgradeFile(0x1c0c0e1e, 1));

      Assert.Contains("Firmware/IAP Error : 261 (WrongHeaderChecksum)", output);
      Assert.Contains("Dll Error          : 6 (Header)", output);
      Assert.Contains("State              : 5 (ParseHeader)", output);
      Assert.NotEqual(0, exitCode);
    }

    [Fact]
    public void NoDeviceWarnsAndReportsNoUsbDevice()
    {
      // Only the report text is checked here; the exit code is discarded.
      var (_, output) = Run(null, "-goldbootloader", UpgradeFile(0x1c0c0e1e, 0));

      Assert.Contains("*Warning* : Pegasus error when rebooting pegasus: No Pegasus device connected", output);
      Assert.Contains("Pegasus            : 0.0", output);
      Assert.Contains("Dll Error          : 1 (NoUsbDevice)", output);
    }
  }
}

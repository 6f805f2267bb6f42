// Stand-in for the maker's Welmelio.Pegasus library and the Pegasus device behind it, which can't
// be had here. The environment variable PEGASUS_DEVICE names a text file that stands for the
// connected device: one line of four numbers separated by spaces, the mode it runs in (0 normal,
// 1, 2 or 3 the RebootMode it was last rebooted into), then the application, bootloader and gold
// bootloader versions in 0x hex. The UsbUpgradeDLL stand-in works on the same file.
using System;
using System.IO;

namespace Welmelio.Pegasus
{
  public enum RebootMode
  {
    RebootPegasus = 1,
    RebootBootloader,
    RebootGoldBootloader,
  };

  public class PegasusException : Exception
  {
    public PegasusException(string message) : base(message)
    {
    }
  }

  public class PegasusInterface
  {
    public static readonly PegasusInterface Instance = new PegasusInterface();

    private readonly string deviceFile;

    private PegasusInterface()
    {
      deviceFile = Environment.GetEnvironmentVariable("PEGASUS_DEVICE");

      if ((deviceFile == null) || (File.Exists(deviceFile) == false))
      {
        throw new PegasusException("No Pegasus device connected");
      }
    }

    public void RebootPegasus(RebootMode mode)
    {
      string[] fields = File.ReadAllText(deviceFile).Trim().Split(' ');

      // Only the mode changes; the three versions stay as they are.
      fields[0] = ((int)mode).ToString();

      File.WriteAllText(deviceFile, String.Join(" ", fields) + "\n");
    }
  }
}

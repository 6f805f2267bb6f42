/*
 * Command-line tool that loads a firmware image file, asks PegasusInterface to reboot the device
 * into the mode picked by a flag, waits, and then passes the whole image to the native UsbUpgrade
 * call. The native call returns one packed word, which Main splits into a bootloader state, a DLL
 * error and a firmware/IAP error and prints by name where the enums define them. Version queries
 * through UsbSendCommand are printed before and after the upgrade, and a reset command is sent at
 * the end. The exit code is 0 only when the packed word equals the expected success value.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Welmelio.Pegasus;
using System.Threading;

namespace Welmelio.PegasusFirmwareReprogrammer
{
  /// <summary>
  /// Command bytes passed as the first argument of UsbSendCommand; this code sends only Version and
  /// Reset.
  /// </summary>
  enum Command : byte
  {
    Version = 0x05,
    Reset = 0x06,
    Id = 0x07,
  };

  /// <summary>
  /// Sent as the UInt16 command parameter of the Version command, so Application is 1, Bootloader 2
  /// and GoldBootloader 3.
  /// </summary>
  enum VersionParameter
  {
    Application = 1,
    Bootloader,
    GoldBootloader,
  };


  /// <summary>
  /// Names for the state field decoded from bits 16 and up of the UsbUpgrade result; counting from
  /// None = 0, EndProgram is 8.
  /// </summary>
  enum StatesBootloader
  {
    None,
    GetPartId,
    GetUsbDevice,
    Ready,
    GetHeader,
    ParseHeader,
    GetPacket,
    Program,
    EndProgram,
    Error,
    Exit,
  };

  enum ErrorsDll
  {
    None,
    NoUsbDevice,
    CantOpenUsbDevice,
    TimeoutId,
    TimeoutResult,
    TimeoutHeader,
    Header,
    CreateReadThread,
    Id,
  };

  /// <summary>
  /// Names for the low 12 bits of the result; the values after UnknownCpu continue from 257.
  /// </summary>
  enum ErrorsIapFirmware
  {
    None,
    InvalidCommand,
    SourceAddressError,
    DestinationAddressError,
    SourceAddressNotMapped,
    DestinationAddressNotMapper,
    CountError,
    InvalidSector,
    SectorNotBlank,
    SectorNotPreparedForWriteOperation,
    CompareError,
    Busy,
    UnknownCpu = 256,
    InvalidProgramAddress,
    InvalidEraseSector,
    InvalidHeaderMark,
    WrongHeaderLength,
    WrongHeaderChecksum,
    FirmwareInvalidCommand,
  };

  class Program
  {
    /// <summary>
    /// Result word layout: bits 16-31 state, bits 12-15 DLL error, bits 0-11 firmware/IAP error.
    /// For example, 0x80000 decodes to state 8 (EndProgram), DLL 0 and IAP 0.
    /// </summary>
    private const int StateShift = 16;
    private const int ErrorDllShift = 12;
    private const int ErrorIapFirmwareShift = 0;

    private const int StateMask = 0xffff;
    private const int DllMask = 0x0f;
    private const int IapFirmwareMask = 0xfff;

    #region import

    /// <summary>
    /// P/Invoke entry points of the native upgrade library; both return a UInt32 marshalled as a
    /// 32-bit integer.
    /// </summary>
    private static class ProgrammerDll
    {
      [DllImport("UsbUpgradeDLL.dll")]
      [return: MarshalAs(UnmanagedType.I4)]
      public static extern UInt32 UsbUpgrade(Byte[] pImageBuff, UInt32 ImageLen);

      [DllImport("UsbUpgradeDLL.dll")]
      [return: MarshalAs(UnmanagedType.I4)]
      public static extern UInt32 UsbSendCommand(Byte cmd, UInt16 cmdPara, out UInt32 pInfoBack);
    }

    #endregion



    static int Main(string[] args)
    {
      if (args == null)
      {
        Console.WriteLine(HelpText());
        return 0;
      }

      if (args.Length < 1)
      {
        Console.WriteLine(HelpText());
        return 0;
      }

      // The zero value stands for "no mode flag given" and is tested after the argument loop.
      RebootMode rebootMode = (RebootMode)0;

      // Flags are compared lower-cased; if several mode flags appear, the last one wins, and a
      // help flag anywhere prints help and exits with 0.
      foreach (string parameter in args)
      {
        if (parameter.ToLower() == "-pegasus")
        {
          rebootMode = RebootMode.RebootPegasus;
        }

        if (parameter.ToLower() == "-bootloader")
        {
          rebootMode = RebootMode.RebootBootloader;
        }

        if (parameter.ToLower() == "-goldbootloader")
        {
          rebootMode = RebootMode.RebootGoldBootloader;
        }


        if ((parameter.ToLower() == "-help") ||
            (parameter.ToLower() == "-h") ||
            (parameter.ToLower() == "-?") ||
            (parameter.ToLower() == "/h") ||
            (parameter.ToLower() == "/help") ||
            (parameter.ToLower() == "/?"))
        {
          Console.WriteLine(HelpText());
          return 0;
        }
      }

      Console.WriteLine();

      // The last argument is always taken as the image path, so a command line ending in a flag
      // fails the existence check.
      var firmwareFile = args[args.Length - 1];

      if (File.Exists(firmwareFile) == false)
      {
        Console.WriteLine("*Error* : File '"
          + firmwareFile + "' does not exist");
        return -1;
      }

      if (rebootMode == (RebootMode)0)
      {
        Console.WriteLine("*Error* : Firmware upgrade type not specified. Run '"
          + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name
          + ".exe -help' for more information");
        return -1;
      }

      Byte[]  upgradeBytes;

      try
      {
        // Reads the whole file into memory; the length is cast to int for ReadBytes.
        using (StreamReader streamReader = new StreamReader(firmwareFile))
        {
          BinaryReader reader = new BinaryReader(streamReader.BaseStream);

          upgradeBytes = reader.ReadBytes((int)streamReader.BaseStream.Length);

          streamReader.Close();
        }
      }
      catch (IOException exception)
      {
        Console.WriteLine("*Error* : IO Error: " + exception.Message);
        return -1;
      }

      // A failed reboot only prints a warning and the upgrade is still attempted.
      try
      {
        PegasusInterface.Instance.RebootPegasus(rebootMode);
      }
      catch (PegasusException exception)
      {
        Console.WriteLine("*Warning* : Pegasus error when rebooting: "
          + exception.Message);
      }
      catch (TypeInitializationException exception)
      {
        if (exception.InnerException is PegasusException)
        {
          Console.WriteLine("*Warning* : Pegasus error when rebooting pegasus: "
            + exception.InnerException.Message);
        }
        else
        {
          throw;
        }
      }

      Console.WriteLine("Waiting 10 seconds for pegasus reboot...");
      // Fixed delay before talking to the device over USB.
      Thread.Sleep(10000);

      Console.WriteLine();
      Console.WriteLine("Version Before");
      Console.WriteLine("==============");
      DumpVersionInfoToConsole();

      UInt32 errorBits;

      // The whole image and its length go to the native call in one go; its result is the packed
      // word decoded below.
      errorBits = ProgrammerDll.UsbUpgrade(upgradeBytes, (UInt32)upgradeBytes.Length);

      Int32 state;
      Int32 errorDll;
      Int32 errorIapFirmware;

      state = (Int32)((errorBits >> StateShift) & StateMask);
      errorDll = (Int32)((errorBits >> ErrorDllShift) & DllMask);
      errorIapFirmware = (Int32)(errorBits & IapFirmwareMask);

      Console.WriteLine();
      Console.WriteLine("Version After");
      Console.WriteLine("=============");
      DumpVersionInfoToConsole();

      Console.WriteLine();
      Console.WriteLine("Result");
      Console.WriteLine("======");
      Console.WriteLine();

      // Enum.IsDefined guards the casts so unknown codes print as bare numbers instead of cast
      // values.
      if (Enum.IsDefined(typeof(ErrorsIapFirmware), errorIapFirmware))
      {
        Console.WriteLine("Firmware/IAP Error : "
          + errorIapFirmware
          + " ("
          + (ErrorsIapFirmware)errorIapFirmware
          + ")");
      }
      else
      {
        Console.WriteLine("Firmware/IAP Error : " + errorIapFirmware);
      }

      if (Enum.IsDefined(typeof(ErrorsDll), errorDll))
      {
        Console.WriteLine("Dll Error          : "
          + errorDll
          + " ("
          + (ErrorsDll)errorDll
          + ")");
      }
      else
      {
        Console.WriteLine("Dll Error          : " + errorDll);
      }

      if (Enum.IsDefined(typeof(StatesBootloader), state))
      {
        Console.WriteLine("State              : "
          + state
          + " ("
          + (StatesBootloader)state
          + ")");
      }
      else
      {
        Console.WriteLine("State              : " + state);
      }


      // The reset is sent whatever the result was, and its own return value is ignored.
      ResetPegasus();

      if (errorBits == 0x80000)
      {
        return 0;
      }
      else
      {
        // Any other result is returned raw; values with bit 31 set become negative exit codes.
        return (int)errorBits;
      }
    }



    /// <summary>
    /// Builds the usage text with the assembly name and version.
    /// </summary>
    private static string HelpText()
    {
      System.Text.StringBuilder returnString = new System.Text.StringBuilder();

      string appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

      returnString.AppendLine(appName
          + " v"
          + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
      returnString.AppendLine("====================================");
      returnString.AppendLine(" ");
      returnString.AppendLine(appName + " [-pegasus|-bootloader|-goldbootloader] upgradefilename.sup");
      returnString.AppendLine(" ");

      return returnString.ToString();
    }


    /// <summary>
    /// Unpacks the 32-bit reply from the most significant byte down into
    /// Major.Minor.Build.Revision, e.g. 0x1A0C0F1E gives 26.12.15.30. A non-zero return gives new
    /// Version(), whose Build and Revision are -1.
    /// </summary>
    static Version GetVersion(VersionParameter versionToGet)
    {
      UInt32 backValue;

      UInt32 returnValue = ProgrammerDll.UsbSendCommand((byte)Command.Version, (UInt16)versionToGet, out backValue);

      if (returnValue == 0)
      {
        return new Version((Int32)((backValue >> 24) & 0xff),
                           (Int32)((backValue >> 16) & 0xff),
                           (Int32)((backValue >> 8) & 0xff),
                           (Int32)(backValue & 0xff));
      }

      return new Version();
    }


    static void ResetPegasus()
    {
      UInt32 backValue;

      ProgrammerDll.UsbSendCommand((byte)Command.Reset, 0, out backValue);
    }


    static DateTime VersionToDateTime(Version toConvert)
    {
      return new DateTime(2000 + ((toConvert.Major >> 4) & 0xf),
                          (toConvert.Major & 0xf),
                          toConvert.Minor,
                          toConvert.Build,
                          toConvert.Revision,
                          0);
    }


    /// <summary>
    /// Falls back to the plain version text when the fields do not form a valid date; otherwise
    /// returns the culture-formatted date followed by the raw version in parentheses.
    /// </summary>
    static String GetVersionString(VersionParameter toConvert)
    {
      Version actualVersion = GetVersion(toConvert);

      String returnString = "";

      try
      {
        returnString = VersionToDateTime(actualVersion).ToString();
      }
      catch (ArgumentOutOfRangeException)
      {
        // Do nothing
      }
      catch (ArgumentException)
      {
        // Do nothing
      }

      if (returnString.Length == 0)
      {
        return actualVersion.ToString();
      }

      return returnString + " (" + actualVersion.ToString() + ")";
    }


    /// <summary>
    /// Sends three Version commands in turn, one for each VersionParameter value.
    /// </summary>
    static void DumpVersionInfoToConsole()
    {
      Console.WriteLine("Pegasus            : " + GetVersionString(VersionParameter.Application));
      Console.WriteLine("Bootloader         : " + GetVersionString(VersionParameter.Bootloader));
      Console.WriteLine("Gold Bootloader    : " + GetVersionString(VersionParameter.GoldBootloader));
    }
  }
}

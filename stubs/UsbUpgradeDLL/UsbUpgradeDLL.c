/* Stand-in for the maker's native UsbUpgradeDLL.dll and the Pegasus device behind it, which can't
 * be had here. It works on the device file that the environment variable PEGASUS_DEVICE names, as
 * the Welmelio.Pegasus stand-in does: one line of four numbers, the mode (0 normal, 1, 2 or 3 the
 * RebootMode it was rebooted into), then the application, bootloader and gold bootloader versions
 * in 0x hex. An upgrade file starts with a 16-byte header of four little-endian 32-bit words: the
 * mark "PSUP", the number of data bytes after it, their checksum (sum of the bytes) and the version
 * of the firmware it carries. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HEADER_LENGTH 16

/* StatesBootloader, ErrorsDll and ErrorsIapFirmware of ProgrammerTool.cs */
enum { STATE_GET_USB_DEVICE = 2, STATE_READY = 3, STATE_GET_HEADER = 4, STATE_PARSE_HEADER = 5, STATE_END_PROGRAM = 8 };
enum { DLL_NONE = 0, DLL_NO_USB_DEVICE = 1, DLL_HEADER = 6 };
enum { IAP_NONE = 0, IAP_INVALID_HEADER_MARK = 259, IAP_WRONG_HEADER_LENGTH = 260, IAP_WRONG_HEADER_CHECKSUM = 261,
       IAP_FIRMWARE_INVALID_COMMAND = 262 };

static uint32_t result(uint32_t state, uint32_t errorDll, uint32_t errorIap)
{
  return (state << 16) | (errorDll << 12) | errorIap;
}

/* device[0] is the mode, device[1] to device[3] the versions. Returns 0 when no device is there. */
static int read_device(unsigned int device[4])
{
  const char *path = getenv("PEGASUS_DEVICE");
  FILE *file;
  int count;

  if ((path == NULL) || ((file = fopen(path, "r")) == NULL))
  {
    return 0;
  }

  count = fscanf(file, "%u %x %x %x", &device[0], &device[1], &device[2], &device[3]);
  fclose(file);

  return count == 4;
}

static int write_device(const unsigned int device[4])
{
  FILE *file = fopen(getenv("PEGASUS_DEVICE"), "w");

  if (file == NULL)
  {
    return 0;
  }

  fprintf(file, "%u 0x%08x 0x%08x 0x%08x\n", device[0], device[1], device[2], device[3]);

  return fclose(file) == 0;
}

static uint32_t little_endian_word(const uint8_t *bytes)
{
  return bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | ((uint32_t)bytes[3] << 24);
}

uint32_t UsbSendCommand(uint8_t cmd, uint16_t para, uint32_t *infoBack)
{
  unsigned int device[4];

  if (read_device(device) == 0)
  {
    return 1;
  }

  /* Version: parameter 1, 2 or 3 names the application, bootloader or gold bootloader. */
  if ((cmd == 0x05) && (para >= 1) && (para <= 3))
  {
    *infoBack = device[para];
    return 0;
  }

  /* Reset: the device runs its normal application again. */
  if ((cmd == 0x06) && (para == 0))
  {
    device[0] = 0;
    return write_device(device) ? 0 : 1;
  }

  return 1;
}

uint32_t UsbUpgrade(uint8_t *image, uint32_t length)
{
  unsigned int device[4];
  uint32_t checksum = 0;
  uint32_t index;

  if (read_device(device) == 0)
  {
    return result(STATE_GET_USB_DEVICE, DLL_NO_USB_DEVICE, IAP_NONE);
  }

  if (length < HEADER_LENGTH)
  {
    return result(STATE_GET_HEADER, DLL_HEADER, IAP_NONE);
  }

  if (memcmp(image, "PSUP", 4) != 0)
  {
    return result(STATE_PARSE_HEADER, DLL_HEADER, IAP_INVALID_HEADER_MARK);
  }

  if (little_endian_word(image + 4) != length - HEADER_LENGTH)
  {
    return result(STATE_PARSE_HEADER, DLL_HEADER, IAP_WRONG_HEADER_LENGTH);
  }

  for (index = HEADER_LENGTH; index < length; index++)
  {
    checksum += image[index];
  }

  if (little_endian_word(image + 8) != checksum)
  {
    return result(STATE_PARSE_HEADER, DLL_HEADER, IAP_WRONG_HEADER_CHECKSUM);
  }

  /* Only a device rebooted into a mode takes the image, for the part that the mode names. */
  if ((device[0] < 1) || (device[0] > 3))
  {
    return result(STATE_READY, DLL_NONE, IAP_FIRMWARE_INVALID_COMMAND);
  }

  device[device[0]] = little_endian_word(image + 12);
  write_device(device);

  return result(STATE_END_PROGRAM, DLL_NONE, IAP_NONE);
}

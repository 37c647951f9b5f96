// Stand-in for the FTDI FTChipID library that reads the chip IDs of the attached USB keys.
// No key device is here: the attached keys' chip IDs are read from the environment variable
// FTCHIPID_DEVICES (unsigned numbers, space-separated); unset means no key is attached.
using System;

namespace FTChipID
{
  public static class ChipID
  {
    static string[] Devices()
    {
      return (Environment.GetEnvironmentVariable("FTCHIPID_DEVICES") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public static void GetNumDevices(ref int devices)
    {
      devices = Devices().Length;
    }

    public static void GetDeviceChipID(int index, ref int chipId)
    {
      var devices = Devices();
      if (index < 0 || index >= devices.Length)
        throw new ArgumentOutOfRangeException("index", index, "No USB key at this index.");
      chipId = unchecked((int)UInt32.Parse(devices[index]));
    }
  }
}

// Plain stand-in for the Flex server's FLEXMODULESLib COM library: the device module interfaces.
namespace FLEXMODULESLib
{
  public interface IFlexDeviceStateInfo
  {
    int iStateID { get; }
    string strText { get; }
  }

  public interface IFlexDeviceModule
  {
    string strName { get; }
    bool IsMyDevice(int typeId);
    IFlexDeviceStateInfo this[string sid] { get; }
  }
}

// Plain stand-in for the Flex server's FLEXSERVERLib COM library. No Flex server runs here: every module
// takes any device type and reports it with state 0 and no connection.
using FLEXMODULESLib;

namespace FLEXSERVERLib
{
  public class FlexServerGlobal
  {
    public int AuthenticateUser(string login, string password, bool windowsAuthentication)
    {
      return 1;
    }

    public IFlexDeviceModule GetObject(int handle, string progId)
    {
      return new Module { strName = progId };
    }

    public void CloseHandle(int handle)
    {
    }

    class Module : IFlexDeviceModule, IFlexDeviceStateInfo
    {
      public string strName { get; set; }
      public int iStateID { get { return 0; } }
      public string strText { get { return "Нет связи с устройством"; } }

      public bool IsMyDevice(int typeId)
      {
        return true;
      }

      public IFlexDeviceStateInfo this[string sid] { get { return this; } }
    }
  }
}

// Plain stand-in for the Flex server's FLEXGLOBALSILib COM library (connection helper and credentials).
// No Flex client or server runs here: there is no client object, and the server object is FlexServerGlobal.
using System;
using FLEXMODULESLib;
using FLEXSERVERLib;

namespace FLEXGLOBALSILib
{
  public interface IFlexGlobalClientModule
  {
    IFlexDeviceModule GetObject(string progId);
  }

  public class FlexConnectionHelper
  {
    public object GetClientObject()
    {
      return null;
    }

    public object GetServerObject(string server)
    {
      return new FlexServerGlobal();
    }
  }

  public class FlexCredentials
  {
    public FlexCredentials(bool ask)
    {
      Server = Environment.MachineName;
      Login = string.Empty;
      Password = string.Empty;
    }

    public string Server { get; private set; }
    public string Login { get; private set; }
    public string Password { get; private set; }
  }
}

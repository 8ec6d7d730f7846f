/*
 * Bundles a success flag and string payload; a default has false and null Data.
 */
namespace Game.Comms.Framework
{
  public struct FrameworkResponse
  {
    public bool Successful;
    public string Data;
  }
}

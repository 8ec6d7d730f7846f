namespace Game.Comms.Hydra
{
  /// <summary>
  /// Dispatches the messages received from the Hydra backend.
  /// </summary>
  public interface IHydraMessenger
  {
    void DispatchChat( string command );
    void DispatchBProxy( string msg );
    void DispatchAlliance( string command );
    /// <summary>
    /// Same signature as IBaseMessenger.DispatchPrivateMessaging, so one class can implement both
    /// interfaces with a single method.
    /// </summary>
    void DispatchPrivateMessaging( string command );
    void DispatchSocialFriends( string command );
    void DispatchGameInfo( string command );
    void DispatchOnlineStatus( string command );
  }

}

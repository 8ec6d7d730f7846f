namespace Game.Comms.Base
{
  /// <summary>
  /// Dispatches the messages received from the Base backend.
  /// </summary>
  public interface IBaseMessenger
  {
    /// <summary>
    /// Receives the message already split into tokens, unlike the string-taking methods.
    /// </summary>
    void DispatchBase( string[] tokens );
    void DispatchPrivateMessaging( string command );
    void DispatchSocialFriends( string command );
  }
}

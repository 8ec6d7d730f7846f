/*
 * Wraps a GameServiceProvider for subclasses by subscribing to its connection and authentication
 * events. Incoming text packets are split into lines, and each non-empty line is passed to the
 * overridable Dispatch. GetAsTokens splits comma-separated fields and can expand tokens through a
 * string table built up from earlier messages. Dispose detaches the handlers and drops the
 * provider, after which Ready and Connected report false.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using DateTime = System.DateTime;
using Debug = UnityEngine.Debug;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using StringUtil = Lib.Core.Utils.StringUtil;

#endregion

namespace Game.Comms
{
  public class GameGatewayConnection : Disposable
  {
    private static Logger log = Log.GetLoggerForClass(typeof(GameGatewayConnection));

    #region publics
    public GameGatewayConnection( GameServiceProvider gatewayComms )
    {
      mGatewayProvider = gatewayComms;
      mGatewayProvider.OnConnectionChanged += OnConnectionChanged;
      mGatewayProvider.OnAuthenticated += OnAuthenticated;
    }

    /// <summary>
    /// Hands out the single shared builder cleared to zero length, so a caller must finish with its
    /// text before the next NewString call or the contents are overwritten.
    /// </summary>
    protected StringBuilder NewString
    {
      get
      {
        StringBuilder builder = StringUtil.SharedStringBuilder;
        builder.Length = 0;
        return builder;
      }
    }
    
    public override void Dispose()
    {
      if ( mGatewayProvider != null )
      {
        mGatewayProvider.OnConnectionChanged -= OnConnectionChanged;
        mGatewayProvider.OnAuthenticated -= OnAuthenticated;
        mGatewayProvider = null;
      }
      else
      {
        // Reaching here means the provider was already cleared, so a repeated Dispose only logs
        // the stack and still calls base.Dispose.
        log.Warn( "Gateway is null. Disposed more than once?\n", Environment.StackTrace );
      }

      base.Dispose();
    }

    public virtual bool Ready
    {
      get { return mGatewayProvider != null && mGatewayProvider.IsConnected && mGatewayProvider.IsAuthenticated; }
    }
    
    public virtual bool Connected
    {
      get { return mGatewayProvider != null && mGatewayProvider.IsConnected; }
    }
    #endregion

    #region more privates

    private const string ON_RESPONSE_REMOVE = "\r";

    #endregion

    #region responses and dispatches
    protected void OnResponse(string packet)
    {
      if (IsDisposed)
      {
        return;
      }
      OnResponse(packet, -1);
    }
    
    protected void OnResponse(string packet, int mapId)
    {
      if (IsDisposed)
        return;

      // Carriage returns are removed before splitting on newlines, so "a\r\nb\n\n" yields "a", "b"
      // and two empty strings, and only the first two reach Dispatch.
      string[] responseSet = packet.Replace(ON_RESPONSE_REMOVE, string.Empty).Split(new char[] {'\n'});

      for (int i = 0, imax = responseSet.Length; i < imax; ++i)
      {
        string data = responseSet[i];
        if (data.Length > 0)
        {
          Dispatch(data, mapId);
        }
      }
    }

    protected virtual void Dispatch(string msg, int mapId = -1)
    {
    }

    protected virtual void OnConnectionChanged(bool connected)
    {
    }

    protected virtual void OnAuthenticated( com.belvora.net.proto.AuthenticationResponse response )
    {
      Dispatch("*");
    }
        
    protected string[] GetAsTokens(string s , bool useStringTable = false)
    {
      string[] retVal = s.Split(new char[] {','});

      // In table mode a token "text~id" stores text under id and is replaced by text, and a later
      // token "~id" is replaced by the stored text. For example, "Hi~7,x" gives {"Hi","x"}, and a
      // later "~7" gives {"Hi"}.
      if (useStringTable && s.Length > 0 && s.IndexOf('~') > -1)
      {
        if (mMessageIdToString == null)
        {
          mMessageIdToString = new Dictionary<string, string>();
        }
        for (int ii = 0, n = retVal.Length; ii < n; ++ii)
        {
          string token = retVal[ii];
          int firstTildaIndex = token.IndexOf('~');
          if (firstTildaIndex == 0)
          {
            string key = token.Substring(1);
            // On a missing key TryGetValue writes null into the token slot, and only the first
            // miss over the object's life is reported remotely.
            if (!mMessageIdToString.TryGetValue(key, out retVal[ii]))
            {
              if (++mMissingKeyCount == 1)
              {
                log.Remote("ERROR.GameGatewayConnection.stringTable", "String table key found but no value in: ", s);
              }
            }
          }
          else if (firstTildaIndex > 0)
          {
            string[] keyValueArray = token.Split('~');
            // A token with more than one tilde splits into more than two parts and is left
            // unchanged.
            if (keyValueArray.Length == 2)
            {
              mMessageIdToString[keyValueArray[1]] = keyValueArray[0];
              retVal[ii] = keyValueArray[0];
            }
          }
        }
      }

      return retVal;
    }
    #endregion

    #region protecteds
    protected GameServiceProvider mGatewayProvider;
    #endregion

    #region privates
    Dictionary<string, string> mMessageIdToString;
    private int mMissingKeyCount;
    #endregion
  }
}

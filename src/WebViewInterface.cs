using System;
using System.Text;
using System.Runtime.InteropServices;

// Delegate to report log via message: message
[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void LogCallbackDelegate (string message, int level);
// Delegate to report error via message, fatal
[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void LogErrorDelegate (string message, bool fatal);
// Delegate to report url change with url
public delegate void URLChangedDelegate(UWKWebView view, string url);
// Delegate to report popup request with message
public delegate void PopupRequestDelegate(UWKWebView view, string url);
// Delegate to report webview load state with view, boolean for loading, canGoBack and canGoForward
public delegate void LoadStateChangedDelegate (UWKWebView view, bool loading, bool canGoBack, bool canGoForward);
// Delegate to report load finish with view
public delegate void LoadFinishedDelegate (UWKWebView view);
// Delegate to report title change with title
public delegate void TitleChangedDelegate(UWKWebView view, string title);
// Delegate to report javascript executing result, with a success, and result as cast string.
public delegate void JSEvalDelegate (bool success, string value);
// Delegate to report web query, this is to allow javascript to use plugin functions. uninity side has an query object to handle the call.
public delegate void UWKWebQueryDelegate(UWKWebQuery query);

// Delegate to report beta expiration date remaining, test purpose only
[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void UWKBetaDelegate(int betaDays);

/// <summary>
/// Cdecl must match the native caller's convention. The StringBuilder arrives as an ANSI character
/// buffer, and variantMap is a raw pointer left unmarshalled, so reading it needs Marshal calls.
/// </summary>
[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void ProcessUWKEventDelegate ([MarshalAs (UnmanagedType.LPStr)]StringBuilder eventType, IntPtr variantMap);

/// <summary>
/// Struct fields are laid out sequentially by default, so their order here is the memory order
/// native code sees when the struct is marshalled.
/// </summary>
public struct UnityKeyEvent
{
  public uint Type;
  public uint Modifiers;
  public uint KeyCode;
  public uint Character;
}

/// <summary>
/// One bit per modifier so they can be combined: Shift | Alt is 5. A new member takes the next free
/// bit, 1 &lt;&lt; 7.
/// </summary>
[Flags]
enum UnityKeyModifiers
{
  Shift = 1 << 0,
  Control = 1 << 1,
  Alt = 1 << 2,
  CommandWin = 1 << 3,
  Numeric = 1 << 4,
  CapsLock = 1 << 5,
  FunctionKey = 1 << 6,
};

public enum UniWebViewOrientation
{
  Portrait,
  LandScape
};

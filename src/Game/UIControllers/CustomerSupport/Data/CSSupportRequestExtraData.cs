/*
 * Diagnostic part of a support request, nested under extra. It holds the user id, a mobile flag,
 * the operating system, home planet and sector, device context, and recent error and log text,
 * each with a snake_case JSON name set by JsonProperty.
 */
namespace Game.UIControllers.CustomerSupport.Data
{
using Lib.Core;
using Lib.Core.Logging.Targets;
using Newtonsoft.Json;

public class CSSupportRequestExtraData : SyviTia
{ 
    [JsonProperty("user_id")]
    public string UserId;
    [JsonProperty("mobile")]
    public bool IsMobileDevice;
    [JsonProperty("operating_system")]
    public string OperatingSystem;
    [JsonProperty("planet")]
    public int Planet;
    [JsonProperty("sector")]
    public int Sector;
    [JsonProperty("device_info")]
    public BugContext DeviceInfo;
    [JsonProperty("last_error_detail")]
    public string LastError;
    [JsonProperty("recent_log_messages")]
    public string RecentLog;
    [JsonProperty("previous_errors")]
    public string PreviousErrors;
}
}

/*
 * Body of a support request: contact, subject, description and category fields plus the nested
 * extra diagnostics. JsonProperty gives each field the lower-case name Newtonsoft writes.
 */
namespace Game.UIControllers.CustomerSupport.Data
{
using Lib.Core;
using Newtonsoft.Json;

public class CSSupportRequestData : SyviTia
{
    [JsonProperty("email")]
	public string Email;
	[JsonProperty("name")]
	public string Name;
	[JsonProperty("game")]
	public string Game;
	[JsonProperty("subject")]
	public string Subject;
	[JsonProperty("description")]
	public string Description;
	[JsonProperty("category")]
	public string Category;
	[JsonProperty("extra")]
	public CSSupportRequestExtraData Extra;
}
}

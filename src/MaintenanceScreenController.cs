using System;
using Lib.Core.Components;
using Lib.Engine.GameData;
using UnityEngine;

/// <summary>
/// The maintenance screen shown instead of the game while the servers are down: what kind of
/// maintenance, when it started and ends (local time), and a link to more information.
/// </summary>
public class MaintenanceScreenController : TaldevexBehaviour
{
	private const string CONTEXT_STR = "dialog.maintenanceScreen";

	[SerializeField]
	private UILabel m_TypeLabel;

	[SerializeField]
	private UILabel m_TimeLabel;

	private string mMoreInfoUrl = string.Empty;

	public MaintenancePageBypass PageBypass { get; set; }

	public void Init(string typeString, DateTime start, DateTime end, string moreInfoUrl)
	{
		mMoreInfoUrl = moreInfoUrl ?? string.Empty;

		Context context = Context.Root.Get(CONTEXT_STR);
		context["type"] = typeString ?? string.Empty;
		context["start"] = start.ToLocalTime().ToString("g");
		context["end"] = end.ToLocalTime().ToString("g");
		context["hasMoreInfo"] = string.IsNullOrEmpty(mMoreInfoUrl) ? 0 : 1;
		gameObject.SetContext(CONTEXT_STR);

		if (m_TypeLabel != null)
		{
			m_TypeLabel.text = typeString;
		}
		if (m_TimeLabel != null)
		{
			m_TimeLabel.text = context.GetValueOrElse("start", string.Empty) + " - " + context.GetValueOrElse("end", string.Empty);
		}
	}

	public void OnMoreInfoClick()
	{
		if (!string.IsNullOrEmpty(mMoreInfoUrl))
		{
			Application.OpenURL(mMoreInfoUrl);
		}
	}
}

using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game
{
	/// <summary>
	/// The in-game web page used for web logins and customer service: it loads one page at a time,
	/// keeps the cookies the site sets and sends them back, reads the page title (where the login
	/// pages put their answer) and reports when the page is closed.
	/// </summary>
	public class WebView : Disposable
	{
		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(WebView));

		private static readonly Regex sTitlePattern = new Regex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private readonly Dictionary<string, string> mCookies = new Dictionary<string, string>();
		private string mCurrentUrl = string.Empty;
		private string mPage = string.Empty;
		private Call mOnClosed;
		private bool mActive;

		public static WebView Inst
		{
			get { return Singleton<WebView>.Inst; }
		}

		/// <summary>
		/// Opens the page; onLoaded runs once it has arrived, onClosed when the view is closed.
		/// </summary>
		public void Load(string url, Call onLoaded, Call onClosed)
		{
			mActive = true;
			mCurrentUrl = url ?? string.Empty;
			mPage = string.Empty;
			mOnClosed = onClosed;

			Dictionary<string, string> headers = new Dictionary<string, string>();
			if (mCookies.Count > 0)
			{
				List<string> pairs = new List<string>();
				foreach (KeyValuePair<string, string> cookie in mCookies)
				{
					pairs.Add(cookie.Key + "=" + cookie.Value);
				}
				headers["Cookie"] = string.Join("; ", pairs.ToArray());
			}

			log.Info("Load ", mCurrentUrl);
			Singleton<Services>.Inst.WebService.Load(0, mCurrentUrl,
				(WebService.Request request) => OnPageLoaded(request, url, onLoaded),
				(WebService.Request request) => OnPageFailed(request, url),
				headers);
		}

		private void OnPageLoaded(WebService.Request request, string url, Call onLoaded)
		{
			if (!mActive || url != mCurrentUrl)
			{
				return;
			}

			mPage = request.www.text;
			KeepCookies(request.www.responseHeaders);

			if (onLoaded != null)
			{
				onLoaded.Process();
			}
		}

		private void OnPageFailed(WebService.Request request, string url)
		{
			if (!mActive || url != mCurrentUrl)
			{
				return;
			}

			log.Warn("Page failed to load: ", url, " | ", request.www != null ? request.www.error : string.Empty);
			Disable();
		}

		private void KeepCookies(Dictionary<string, string> responseHeaders)
		{
			if (responseHeaders == null)
			{
				return;
			}

			foreach (KeyValuePair<string, string> header in responseHeaders)
			{
				if (header.Key.ToLowerInvariant() != "set-cookie")
				{
					continue;
				}

				foreach (string line in header.Value.Split('\n'))
				{
					string pair = line.Split(';')[0];
					int separator = pair.IndexOf('=');
					if (separator > 0)
					{
						mCookies[pair.Substring(0, separator).Trim()] = pair.Substring(separator + 1).Trim();
					}
				}
			}
		}

		/// <summary>
		/// Hands the loaded page's title to the callback (empty when it has none).
		/// </summary>
		public void PageTitle(Call<string> callback)
		{
			Match match = sTitlePattern.Match(mPage ?? string.Empty);
			string title = match.Success ? System.Net.WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : string.Empty;
			if (callback != null)
			{
				callback.Process(title);
			}
		}

		public string GetCurentUrl()
		{
			return mCurrentUrl;
		}

		public void CleanCookies()
		{
			mCookies.Clear();
		}

		/// <summary>
		/// Closes the page; the closed call of the page runs once.
		/// </summary>
		public void Disable()
		{
			if (!mActive)
			{
				return;
			}

			mActive = false;
			mPage = string.Empty;
			Call onClosed = mOnClosed;
			mOnClosed = null;
			if (onClosed != null)
			{
				onClosed.Process();
			}
		}

		public override void Dispose()
		{
			mActive = false;
			mOnClosed = null;
			mCookies.Clear();
			base.Dispose();
		}
	}
}

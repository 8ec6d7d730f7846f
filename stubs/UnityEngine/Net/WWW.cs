// Stands in for the Unity engine: UnityEngine.WWW, a real HTTP request (HttpClient) that runs in
// the background; a coroutine can yield it and goes on once it is done. file:// URLs read local files.
// A download that is a zip archive holds an asset bundle (see AssetBundle).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW : IDisposable
	{
		private static readonly HttpClient sClient = new HttpClient();

		private readonly string mUrl;
		private volatile bool mDone;
		private byte[] mBytes = new byte[0];
		private string mError;
		private Dictionary<string, string> mResponseHeaders = new Dictionary<string, string>();
		private long mExpected = -1;
		private long mReceived;
		private bool mDisposed;
		private AssetBundle mBundle;
		private bool mBundleRead;

		public WWW(string url) : this(url, (byte[])null, null)
		{
		}

		public WWW(string url, WWWForm form) : this(url, form.data, form.headers)
		{
		}

		/// <summary>POSTs postData with the given headers, or GETs when postData is null.</summary>
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			mUrl = url;
			Task.Run(() => Run(postData, headers));
		}

		/// <summary>Downloads the URL (there is no engine cache; Caching notes the version once it succeeds).</summary>
		public static WWW LoadFromCacheOrDownload(string url, Hash128 hash)
		{
			WWW www = new WWW(url);
			www.mCacheVersion = hash.ToString();
			return www;
		}

		public static WWW LoadFromCacheOrDownload(string url, int version, uint crc)
		{
			WWW www = new WWW(url);
			www.mCacheVersion = version.ToString();
			return www;
		}

		private volatile string mCacheVersion;

		private async Task Run(byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				Uri uri = new Uri(mUrl);
				if (uri.IsFile)
				{
					Finish(File.ReadAllBytes(uri.LocalPath), null);
					return;
				}
				using (HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, uri))
				{
					if (postData != null)
					{
						request.Content = new ByteArrayContent(postData);
						request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
					}
					if (headers != null)
					{
						foreach (KeyValuePair<string, string> header in headers)
						{
							if (request.Content != null && header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
							{
								request.Content.Headers.Remove(header.Key);
								request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
							}
							else
							{
								request.Headers.TryAddWithoutValidation(header.Key, header.Value);
							}
						}
					}
					using (HttpResponseMessage response = await sClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
					{
						Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
						responseHeaders["STATUS"] = "HTTP/" + response.Version + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
						foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers) responseHeaders[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers) responseHeaders[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						mResponseHeaders = responseHeaders;
						mExpected = response.Content.Headers.ContentLength ?? -1;
						MemoryStream body = new MemoryStream();
						using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
						{
							byte[] buffer = new byte[81920];
							int read;
							while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
							{
								if (mDisposed) return;
								body.Write(buffer, 0, read);
								mReceived += read;
							}
						}
						string error = response.IsSuccessStatusCode ? null : (int)response.StatusCode + " " + response.ReasonPhrase;
						Finish(body.ToArray(), error);
					}
				}
			}
			catch (Exception e)
			{
				Exception inner = e.InnerException ?? e;
				Finish(new byte[0], inner.Message);
			}
		}

		private void Finish(byte[] bytes, string error)
		{
			mBytes = bytes;
			mReceived = bytes.Length;
			mError = error;
			if (error == null && mCacheVersion != null) Caching.Remember(mUrl, mCacheVersion, bytes.Length);
			mDone = true;
		}

		public string url { get { return mUrl; } }

		public bool isDone { get { return mDone; } }

		/// <summary>Download progress from 0 to 1 (1 once done).</summary>
		public float progress
		{
			get
			{
				if (mDone) return 1f;
				return mExpected > 0 ? Math.Min(0.99f, mReceived / (float)mExpected) : 0f;
			}
		}

		public int bytesDownloaded { get { return (int)mReceived; } }

		/// <summary>Null on success; the status ("404 Not Found") or the failure otherwise.</summary>
		public string error { get { return mDone ? mError : null; } }

		public byte[] bytes { get { return mDone ? mBytes : new byte[0]; } }

		public string text { get { return mDone ? Encoding.UTF8.GetString(mBytes) : string.Empty; } }

		public Dictionary<string, string> responseHeaders { get { return mResponseHeaders; } }

		/// <summary>A blank placeholder texture of the downloaded image's size; nothing is drawn.</summary>
		public Texture2D textureNonReadable { get { return mDone ? Texture2D.Placeholder(mBytes) : null; } }

		/// <summary>The bundle that the download holds as a zip archive (read once), or null if it holds none.</summary>
		public AssetBundle assetBundle
		{
			get
			{
				if (!mDone) return null;
				if (!mBundleRead)
				{
					mBundle = AssetBundle.FromBytes(mBytes, Path.GetFileName(new Uri(mUrl).AbsolutePath));
					mBundleRead = true;
				}
				return mBundle;
			}
		}

		public void Dispose()
		{
			mDisposed = true;
		}

		public static string EscapeURL(string s)
		{
			if (s == null) return null;
			// Unity escapes like URL form encoding: spaces become '+'.
			return Uri.EscapeDataString(s).Replace("%20", "+");
		}

		public static string UnEscapeURL(string s)
		{
			if (s == null) return null;
			return Uri.UnescapeDataString(s.Replace('+', ' '));
		}
	}
}

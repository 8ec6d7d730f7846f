// Stands in for the Unity engine: the Social API (Game Center / Play Games sign-in). No platform
// service is present here, so the local user is never authenticated and user lookups find nobody.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
	public static class Social
	{
		private static readonly LocalUser sLocalUser = new LocalUser();

		public static ILocalUser localUser { get { return sLocalUser; } }

		public static void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
		{
			if (callback != null) callback(new IUserProfile[0]);
		}

		private sealed class LocalUser : ILocalUser
		{
			public string userName { get { return string.Empty; } }
			public string id { get { return "0"; } }
			public bool underage { get { return false; } }
			public UserState state { get { return UserState.Offline; } }
			public Texture2D image { get { return null; } }
		}
	}
}

namespace UnityEngine.SocialPlatforms
{
	public enum UserState
	{
		Offline = 3
	}

	public interface IUserProfile
	{
		string userName { get; }
		string id { get; }
		bool underage { get; }
		UserState state { get; }
		Texture2D image { get; }
	}

	public interface ILocalUser : IUserProfile
	{
	}
}

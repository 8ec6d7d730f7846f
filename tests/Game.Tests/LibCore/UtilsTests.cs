/*
 * Pins down the text helpers (StringUtil's time formats, its chain of format codes, MD5 hex),
 * IntersectUtils' clipping of shots against boxes and fire arcs, and OSTime's clock conversions.
 * Each case compares one call against an expected value, and several inputs are picked to hit
 * rounding or boundary cases.
 */
using Game.Utils;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Tests.LibCore;

public class UtilsTests
{
	[Fact]
	public void TimeTextShowsTheUnitsTheUiAsksFor()
	{
		// 90061 = 86400 + 3600 + 60 + 1. Minutes and seconds are padded to two digits, and leading
		// units that are zero are left out, as the 65 and 45 cases show.
		Assert.Equal("1d 1h 01m 01s", StringUtil.FormatTime(90061));
		Assert.Equal("1m 05s", StringUtil.FormatTime(65));
		Assert.Equal("45s", StringUtil.FormatTime(45));
		// The fraction rounds up: 3599.2 seconds shows as a full hour.
		Assert.Equal("1h 00m 00s", StringUtil.ProcessTextFormat("3599.2", "t"));
		// 7199 is 1h 59m 59s, but "r" shows only the largest unit and does not round it up.
		Assert.Equal("1h", StringUtil.ProcessTextFormat("7199", "r"));
		Assert.Equal("1d 1h", StringUtil.ProcessTextFormat("90061", "c"));
		Assert.Equal("1h 02m 05s", StringUtil.ProcessTextFormat("3725", "v"));
		// 86399.5 rounds up to 86400, which is one day.
		Assert.Equal("1d", StringUtil.ProcessTextFormat("86399.5", "h"));
		Assert.Equal("0:05", StringUtil.FormatCombatTimer(5, new System.Text.StringBuilder()));
	}

	[Fact]
	public void TextFormatCodesChainLeftToRight()
	{
		Assert.Equal("12.3K", StringUtil.ProcessTextFormat("12345", "K"));
		Assert.Equal("12.4K", StringUtil.ProcessTextFormat("12345", "M"));
		// Codes run left to right: +(5) turns 1245 into 1250, then "," adds the thousands
		// separator.
		Assert.Equal("1,250", StringUtil.ProcessTextFormat("1245", "+(5),"));
		// The clamp comes first, bringing 400 down to 200, and then 50 is subtracted, giving 150.
		Assert.Equal("150", StringUtil.ProcessTextFormat("400", "<150,200>+(-50)"));
		// s(...) chooses an argument by the sign of the value: positive, zero, negative.
		Assert.Equal("down", StringUtil.ProcessTextFormat("-3", "s(up,same,down)"));
		Assert.Equal("same", StringUtil.ProcessTextFormat("0", "s(up,same,down)"));
		// 1 - 0.25 = 0.75, which shows as 75.
		Assert.Equal("75", StringUtil.ProcessTextFormat("0.25", "P"));
		// 0.123 is 12.3 percent and shows as 13, so p rounds up.
		Assert.Equal("13", StringUtil.ProcessTextFormat("0.123", "p"));
		// As the result shows, the underscore becomes a space before U upper-cases the text.
		Assert.Equal("SHIP ONE", StringUtil.ProcessTextFormat("ship_one", "R_ U"));
		Assert.Equal("IV", StringUtil.ProcessTextFormat("4", "L"));
		// 12 takes "th", not "nd": the teens are handled apart from the last digit.
		Assert.Equal("12th 23rd", StringUtil.ProcessTextFormat("12", "o") + " " + StringUtil.ProcessTextFormat("23", "o"));
		Assert.Equal("abc", StringUtil.ProcessTextFormat("abcdef", "-3"));
	}

	[Fact]
	public void FormatOperandsReadTheSameUnderACommaLocale()
	{
		using (new CommaLocale())
		{
			// The operands must parse with a decimal point whatever the culture, while the output
			// uses the comma locale's separator.
			Assert.Equal("1,5", StringUtil.ProcessTextFormat("1", "+(0.5)"));
			Assert.Equal("2,5", StringUtil.ProcessTextFormat("4", "<0.5,2.5>"));
		}
	}

	[Fact]
	public void Md5TextIsTheFullHexDigest()
	{
		// A full 32-character upper-case hex digest, not a shortened one.
		Assert.Equal("900150983CD24FB0D6963F7D28E17F72", StringUtil.ToMd5String("abc"));
		Assert.NotEqual(StringUtil.ToMd5String("at Game.Update()"), StringUtil.ToMd5String("at Game.LateUpdate()"));
	}

	[Fact]
	public void ShotsAreClippedToBoxesAndFireArcs()
	{
		// A shot down and to the right crosses the box from t 0.25 to 0.75; a short one stops before it.
		Assert.True(IntersectUtils.LineAABBIntersect(-2, 2, 4, -4, 0, 0, 1, 1, out Vector2 t));
		// The t values fit a box that spans -1 to 1 on each axis: x = -2 + 4t reaches -1 at t 0.25
		// and 1 at t 0.75. The short shot only gets to x = -1.5.
		Assert.Equal(new Vector2(0.25f, 0.75f), t);
		Assert.False(IntersectUtils.LineAABBIntersect(-2, 2, 0.5f, -0.5f, 0, 0, 1, 1));

		// A 90 degree arc facing +x, from range 2 to 10 (as FireArc.Init sets the edges).
		float e = Mathf.Sqrt(0.5f);
		var arc = new FireArc { cosa = e, dirx = 1, leftEdgeX = e, leftEdgeY = -e, rightEdgeX = e, rightEdgeY = e, minRange = 2, maxRange = 10 };
		// Shots from inside leave it across the right and the left edge at y = +-5, that is at t 0.6.
		Assert.True(IntersectUtils.LineIntersectArc(5, -1, 0, 10, arc, out Vector2 up));
		Assert.True(IntersectUtils.LineIntersectArc(5, 1, 0, -10, arc, out Vector2 down));
		// The entry t is 0 because both start points already lie inside the arc.
		Assert.Equal((0f, 0.6f), (up.x, MathF.Round(up.y, 3)));
		Assert.Equal((0f, 0.6f), (down.x, MathF.Round(down.y, 3)));

		// A target wider than the inner range reaches the ring; a smaller one inside it does not.
		Assert.True(IntersectUtils.CircleIntersectArc(0.5f, 0, 3, arc));
		Assert.False(IntersectUtils.CircleIntersectArc(0.5f, 0, 1, arc));
	}

	[Fact]
	public void UtcClockCountsFromTheUnixEpoch()
	{
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		// One second of slack either way, in case the second ticks over between the two reads.
		Assert.InRange(OSTime.GetUTCTime(), now - 1, now + 1);
		Assert.InRange(OSTime.GetUTCTimeMilli() / 1000, now - 1, now + 1);
		// GetTicks is divided by 1000 to compare it with seconds, so it counts milliseconds since
		// the epoch.
		Assert.InRange((long)(OSTime.GetTicks() / 1000), now - 1, now + 1);
		Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), OSTime.UnixTimeStampToDateTime(1577934245).ToUniversalTime());
		// Hours are padded to two digits in 24-hour form.
		Assert.Equal("09:05", OSTime.LocalTimeInHoursAndMinutes(new DateTime(2020, 1, 1, 9, 5, 0)));
	}
}

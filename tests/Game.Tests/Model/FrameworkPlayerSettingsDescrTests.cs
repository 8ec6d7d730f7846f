/*
 * Checks that notification flags of 0 and 1 read as false and true, and that JSON without a
 * settings entry still loads the email.
 */
using Game.Descriptor.Framework;

namespace Game.Tests.Model;

public class FrameworkPlayerSettingsDescrTests
{
    [Fact]
    public void SettingsReadWholeNumberNotificationsAndLoadWithoutANotificationEntry()
    {
        var settings = FrameworkPlayerSettingsDescr.CreateFromJSON("{\"email\":\"me@example.org\",\"settings\":{\"combat\":0,\"building\":1}}");
        Assert.False(settings.NotificationSettings.Combat);
        Assert.True(settings.NotificationSettings.Building);
        Assert.Equal("me@example.org", settings.Email);

        Assert.Equal("me@example.org", FrameworkPlayerSettingsDescr.CreateFromJSON("{\"email\":\"me@example.org\"}").Email);
    }
}

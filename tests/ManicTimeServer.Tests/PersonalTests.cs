using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTimeServer.Tests;

/// <summary>A signed-in user's own pages: notifications, general settings, calendar, work-free days.</summary>
public class PersonalTests
{
    [Fact]
    public async Task AUserReadsTheirOwnAndTheSystemNotificationsTranslatedAndMarksThemRead()
    {
        using var server = await ClientApi.StartSignedInAsync();
        var services = await server.CreateServicesAsync();
        var userId = (await services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single().UserId;
        var notifications = services.GetRequiredService<NotificationService>();
        var dates = new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { ["[from]"] = "3/3/2025", ["[to]"] = "3/7/2025" });
        await notifications.CreateAsync(CreateNotification.User(userId, "leave/1", "Info", null, "notifications.approvedLeave", dates), CancellationToken.None);
        await notifications.CreateAsync(CreateNotification.System("CyveTor/NewUpdateAvailable/9.0", "Info", null, "notifications.newVersionAvailable",
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { ["[version]"] = "9.0" })), CancellationToken.None);
        var othersId = (await notifications.CreateAsync(CreateNotification.User(userId + 1, "leave/2", "Info", null, "notifications.leaveDeleted", dates), CancellationToken.None)).Id;

        var listed = JArray.Parse(await server.Client.GetStringAsync("ui-api/notifications"));
        Assert.Equal(new[] { "A new version of the server, 9.0, is available.", "Your leave from 3/3/2025 to 3/7/2025 was approved.[message]" },
            listed.Select(n => (string)n["content"]));

        var ids = listed.Select(n => (int)n["id"]).Append(othersId).ToArray();
        (await server.PostJsonAsync("ui-api/notifications/markAsRead", new { notificationIds = ids })).EnsureSuccessStatusCode();

        Assert.All(JArray.Parse(await server.Client.GetStringAsync("ui-api/notifications")), n => Assert.False((bool)n["isNew"]));
        Assert.True((await notifications.GetAllForUserAsync(userId + 1, CancellationToken.None)).Single(n => n.Id == othersId).IsNew);
    }
}

/*
 * Uploads generated PNG screenshots through the client API of a signed-in server with a published
 * timeline. It checks listing, download, thumbnail generation and listing of changes since a
 * timestamp. It also checks the error answers before publishing, for bad names, ranges and
 * timestamps, and while screenshots are disabled in settings.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace ManicTimeServer.Tests;

public class ScreenshotTests
{
    private const string First = "2024-05-01_10-15-30_+02-00_0_1_17_0.png";
    private const string Second = "2024-05-01_10-20-30_+02-00_0_1_18_1.png";
    private const string Day = "fromTime=2024-05-01T00:00:00&toTime=2024-05-01T23:59:59";

    /// <summary>
    /// A solid-color bitmap of the given size, encoded as PNG bytes.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.CadetBlue);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>
    /// The image goes as the multipart field "file", with the name the server parses; the
    /// environment defaults to the one ClientApi signs in to.
    /// </summary>
    private static Task<HttpResponseMessage> UploadAsync(ServerRunner server, string fileName, byte[] image, string environment = ClientApi.Environment) =>
        server.Client.PostAsync($"api/screenshots/{environment}", new MultipartFormDataContent { { new ByteArrayContent(image), "file", fileName } });

    private static async Task<JObject> GetAsync(ServerRunner server, string path) => JObject.Parse(await server.Client.GetStringAsync(path));

    [Fact]
    public async Task AClientUploadsScreenshotsAndListsDownloadsAndThumbnailsThem()
    {
        using var server = await ClientApi.StartSignedInAsync();
        await ClientApi.PublishTimelineAsync(server);
        var image = Png(800, 600);
        Assert.Equal(HttpStatusCode.NoContent, (await UploadAsync(server, First, image)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await UploadAsync(server, Second, Png(640, 480))).StatusCode);

        var list = await GetAsync(server, $"api/screenshots/{ClientApi.Environment}?{Day}");
        Assert.Equal(new long[] { 17, 18 }, list["screenshots"]!.Select(s => (long)s["key"]!["sequence"]!));
        // Uploading makes no thumbnail; thumbnailUrl stays null until generateThumbnails is
        // called.
        Assert.All(list["screenshots"]!, s => Assert.Equal(JTokenType.Null, s["thumbnailUrl"]!.Type));
        Assert.Equal(18, (long)list["lastSequence"]!);
        // The downloaded file equals the uploaded bytes.
        Assert.Equal(image, await server.Client.GetByteArrayAsync((string)list["screenshots"]![0]!["screenshotFileUrl"]));

        var thumbnail = (await server.Client.PutAsync($"api/screenshots/{ClientApi.Environment}/generateThumbnails?fileName={Uri.EscapeDataString(First)}", null)).Content;
        var thumbnailUrl = (string)JObject.Parse(await thumbnail.ReadAsStringAsync())["screenshots"]![0]!["thumbnailUrl"];
        using var thumbnailImage = SKBitmap.Decode(await server.Client.GetByteArrayAsync(thumbnailUrl));
        // The 800×600 upload yields a 320×240 thumbnail, keeping its 4:3 shape.
        Assert.Equal((320, 240), (thumbnailImage.Width, thumbnailImage.Height));

        // Only screenshots changed after the list's timestamp are returned, here just the
        // thumbnailed one. The timestamp returned with this answer then yields none.
        var changes = await GetAsync(server, $"api/screenshots/{ClientApi.Environment}?updatedAfterTimestamp={list["updatedAfterTimestamp"]}");
        Assert.Equal(thumbnailUrl, (string)changes["screenshots"]!.Single()["thumbnailUrl"]);
        Assert.Empty((await GetAsync(server, $"api/screenshots/{ClientApi.Environment}?updatedAfterTimestamp={changes["updatedAfterTimestamp"]}"))["screenshots"]!);
    }

    [Fact]
    public async Task ScreenshotRequestsAreRefusedAsTheCodeSays()
    {
        using var server = await ClientApi.StartSignedInAsync();
        async Task<(HttpStatusCode, string)> Get(string query)
        {
            var response = await server.Client.GetAsync($"api/screenshots/{ClientApi.Environment}?{query}");
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        // Before a timeline is published, both upload and listing are refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await UploadAsync(server, First, Png(10, 10))).StatusCode);
        Assert.Equal((HttpStatusCode.Unauthorized, "User does not have access to environment."), await Get(Day));
        await ClientApi.PublishTimelineAsync(server);
        // Once published but before any upload, the listing is 404 because no screenshot document
        // exists.
        Assert.Equal((HttpStatusCode.NotFound, "Screenshot document does not exist."), await Get(Day));
        // A name that doesn't match the expected pattern is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(server, "screenshot.png", Png(10, 10))).StatusCode);
        await UploadAsync(server, First, Png(10, 10));

        Assert.Equal((HttpStatusCode.BadRequest, "Missing toTime."), await Get("fromTime=2024-05-01T00:00:00"));
        Assert.Equal((HttpStatusCode.BadRequest, "Invalid time range."), await Get("fromTime=2024-05-01T00:00:00&toTime=2024-05-03T00:00:00"));
        // An unreadable timestamp answers 400 with errorCode ExpiredTimestamp, not a plain
        // message.
        var (status, body) = await Get("updatedAfterTimestamp=gone");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("ExpiredTimestamp", (string)JObject.Parse(body)["errorCode"]);
        // An encoded "../" in the file name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Client.GetAsync($"api/screenshots/{ClientApi.Environment}/..%2FEncryption.key")).StatusCode);

        // Disabling screenshots makes listing answer 400. Re-enabling with a 7-day limit reads
        // back as keepDays 7, and listing works again.
        Assert.Equal(HttpStatusCode.OK, (await server.Client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).StatusCode);
        Assert.False((bool)(await GetAsync(server, "ui-api/screenshotsSettings"))["enabled"]!);
        Assert.Equal((HttpStatusCode.BadRequest, "Screenshots disabled."), await Get(Day));
        await server.Client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=true&daysLimitValue=7", null);
        Assert.Equal(7, (int)(await GetAsync(server, "ui-api/screenshotsSettings"))["keepDays"]!);
        Assert.Equal(HttpStatusCode.OK, (await Get(Day)).Item1);
    }
}

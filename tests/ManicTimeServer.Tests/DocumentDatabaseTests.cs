/*
 * Checks that the document database, set up for the Note record, gives new documents ids 1 and 2
 * and stamps each write with a new timestamp. It also checks that stale updates and repeated
 * computed keys fail with DBConcurrencyException. After each write, the metadata callback copies
 * the stored Id and Timestamp back into the returned record, so later calls can use those records
 * directly.
 */
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace ManicTimeServer.Tests;

public class DocumentDatabaseTests
{
    public record Note(int Id, string Owner, string Text, string Timestamp);

    [Fact]
    public async Task WritesNeedTheStoredTimestampAndKeysStayUnique()
    {
        using var server = ServerRunner.Start();
        using var services = new DatabaseServiceProviderFactory(server.AppSettings, new ServerStartupArguments(Array.Empty<string>())).Create();
        var documents = services.GetRequiredService<DocumentDatabase>();
        // The key is Owner + "/" + Text, so two notes clash only when both parts match. The next
        // timestamp is derived from the record's current Timestamp. Timestamp is left out of the
        // serialized body, so it is kept only as metadata and comes back through the update
        // callback.
        documents.Configure(DocumentConfiguration.Create<Note>()
            .SetDocumentType("Note")
            .SetId(n => n.Id)
            .SetComputedKey(n => n.Owner + "/" + n.Text)
            .SetComputedTimestamp(n => n.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .DoNotSerialize(n => n.Timestamp)
            .SetUpdateDocumentMetadata((n, m) => n with { Id = int.Parse(m.Id), Timestamp = m.Timestamp }));

        var first = await documents.CreateAsync(new Note(0, "ann", "a", null));
        var second = await documents.CreateAsync(new Note(0, "ann", "b", null));
        // first still carries the timestamp of its create, so this update succeeds and moves the
        // stored timestamp on.
        var updated = await documents.UpdateAsync(first with { Text = "c" });

        Assert.Equal(new[] { 1, 2 }, new[] { first.Id, second.Id });
        Assert.NotEqual(first.Timestamp, updated.Timestamp);
        // first now holds an outdated timestamp, so writing from it again is rejected.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => documents.UpdateAsync(first with { Text = "d" }));
        // Owner "ann" and Text "b" give the key "ann/b", which second already holds.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => documents.CreateAsync(new Note(0, "ann", "b", null)));
        // The failed update left the stored text at "c".
        Assert.Equal("c", (await documents.GetAsync<Note>(DocumentQuery.All.WithIds("1"))).Single().Text);
    }
}

/*
 * Accepts SMTP connections in the background and turns each DATA section into a MimeMessage queued
 * in an unbounded channel, which NextAsync reads. The constructor starts listening and starts the
 * accept loop, and the loop ends once Dispose stops the listener. Every command except DATA and
 * QUIT is answered with 250, so clients go through the conversation unchecked.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using MimeKit;

namespace ManicTimeServer.Tests;

/// <summary>A small SMTP server on a free port of 127.0.0.1 that keeps the mails it receives.</summary>
public sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which Port reads after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Channel<MimeMessage> _mails = Channel.CreateUnbounded<MimeMessage>();

    public SmtpSink()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Whether a mail came that <see cref="NextAsync"/> did not take yet.</summary>
    public bool HasMail => _mails.Reader.Count > 0;

    /// <summary>The next mail received (within ten seconds).</summary>
    public async Task<MimeMessage> NextAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Throws OperationCanceledException when no mail arrives within the timeout.
        return await _mails.Reader.ReadAsync(timeout.Token);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            try
            {
                // Not awaited, so clients are served concurrently while the loop keeps accepting.
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        // Latin1 maps each byte to one char and back, so the message bytes reach MimeKit
        // unchanged.
        var reader = new StreamReader(client.GetStream(), Encoding.Latin1);
        var writer = new StreamWriter(client.GetStream(), Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 sink");
        for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
        {
            var command = line.Split(' ')[0].ToUpperInvariant();
            if (command == "QUIT")
                break;
            if (command == "DATA")
            {
                await writer.WriteLineAsync("354 end with .");
                var data = new StringBuilder();
                // Reads up to a line holding only "." and undoes dot-stuffing, so a line sent as
                // "..x" is stored as ".x".
                for (line = await reader.ReadLineAsync(); line != "."; line = await reader.ReadLineAsync())
                    data.Append(line.StartsWith('.') ? line[1..] : line).Append("\r\n");
                _mails.Writer.TryWrite(MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data.ToString()))));
            }
            // Also acknowledges the end of DATA once the message is queued.
            await writer.WriteLineAsync("250 ok");
        }
        await writer.WriteLineAsync("221 bye");
    }

    public void Dispose() => _listener.Stop();
}

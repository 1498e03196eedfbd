using System.Collections.Concurrent;
using PipeConnector;
using PipeConnector.ClientDataHandler;

namespace Tests;

/// <summary>PipeServer is static and its Run ends once its servers close, so the whole round trip is one test.</summary>
[Collection("Pipes")]
public class PipeTests
{
    /// <summary>Server side "Server:" handler: "close" closes the connection, as the program's ServerHandler does.</summary>
    sealed class Closer : SpecificHandler
    {
        readonly MainHandler handler;
        public Closer(MainHandler Handler) : base(Handler) => handler = Handler;
        public override string Header => "Server:";
        public override void GetData(string Data) { if (Data == "close") handler.Close(); }
    }

    /// <summary>Server side "Session:" handler: records what it gets and answers with device and state.</summary>
    sealed class SessionAnswer(MainHandler handler, BlockingCollection<string> received) : SpecificHandler(handler)
    {
        public override string Header => "Session:";
        public override void GetData(string Data) { received.Add(Data); OnSend(new DataEventArgs("ASL5000\t2\t")); }
    }

    [Fact]
    public async Task ClientAndServerTalkThroughThePipesAndClose()
    {
        var received = new BlockingCollection<string>();
        PipeServer.ConnectedEvent += (s, e) =>
        {
            var handler = new MainHandler(e.Server);
            handler.CloseEvent += (_, _) => e.Server.Close();
            new Closer(handler);
            new SessionAnswer(handler, received);
        };
        var server = new Thread(PipeServer.Run) { IsBackground = true };
        server.Start();

        var client = new PipeClient();
        Assert.True(await Task.Run(() => client.Start("x")).WaitAsync(TimeSpan.FromSeconds(10)));
        var session = new SessionHandler(new MainHandler(client));
        var answered = new ManualResetEventSlim();
        var acked = new ManualResetEventSlim();
        session.NewData += (s, e) => answered.Set();
        client.NewDataEvent += (s, e) => { if (e.Data == "Server:\nACK") acked.Set(); };
        var reader = new Thread(client.ReadData) { IsBackground = true };
        reader.Start();

        session.Announce();
        Assert.True(received.TryTake(out string message, 5000));
        Assert.Equal("announcement", message);
        Assert.True(answered.Wait(5000));
        Assert.Equal(("ASL5000", "Connected"), (session.Device, session.StateString));

        client.Close();
        Assert.True(acked.Wait(5000));
        Assert.True(reader.Join(5000));
        Assert.True(server.Join(20000));   // Run ends after the last client left
    }
}

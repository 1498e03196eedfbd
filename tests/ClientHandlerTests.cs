using PipeConnector;
using PipeConnector.ClientDataHandler;

namespace Tests;

/// <summary>Test pipe: Receive() raises incoming data, Sent() lists what went out through SendData.</summary>
sealed class FakePipe : Pipe
{
    /// <summary>
    /// Flush releases the semaphore once per call, so a test can wait for a message sent from
    /// another thread.
    /// </summary>
    sealed class Recorder : MemoryStream
    {
        public readonly SemaphoreSlim Flushed = new(0);
        public override void Flush() { base.Flush(); Flushed.Release(); }
    }
    readonly Recorder sent = new();

    /// <summary>
    /// Outgoing strings are framed by StreamString into the recorder instead of a pipe.
    /// </summary>
    public FakePipe() => out_stream = new StreamString(sent);
    public override event NewDataEventHandler NewDataEvent;
    protected override void OnNewData(NewDataEventArgs e) => NewDataEvent?.Invoke(this, e);
    /// <summary>
    /// Close and Kill do nothing because there are no real pipes to end.
    /// </summary>
    public override void Close() { }
    public override void Kill() { }

    public void Receive(string data) => OnNewData(new NewDataEventArgs(data));
    /// <summary>
    /// Waits for one flush, for at most 5 s.
    /// </summary>
    public bool WaitSent() => sent.Flushed.Wait(5000);
    public List<string> Sent()
    {
        // Reads a copy of the bytes, so the recorder's own position, where the next send is
        // written, stays put.
        var stream = new MemoryStream(sent.ToArray());
        var reader = new StreamString(stream);
        var messages = new List<string>();
        while (stream.Position < stream.Length) messages.Add(reader.ReadString());
        return messages;
    }
}

public class ClientHandlerTests
{
    readonly FakePipe pipe = new();
    readonly MainHandler main;
    public ClientHandlerTests() => main = new MainHandler(pipe);

    [Fact]
    public void SessionHandlerReadsStateDeviceAndWaveformOption()
    {
        var session = new SessionHandler(main);
        var changed = new List<string>();
        session.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        pipe.Receive("Session:\nASL5000\t5\t");
        // State byte 5 reads as "Simulating", and the trailing tab leaves no third field.
        Assert.Equal(("ASL5000", (byte)5, "Simulating", true), (session.Device, session.State, session.StateString, session.Connection));
        // Changes are reported in this order for one message.
        Assert.Equal(new[] { "Device", "State", "StateString", "Connection" }, changed);

        // A lone state byte changes only the state, leaving the device name as it was.
        pipe.Receive("Session:\n0");
        Assert.Equal(("ASL5000", "Unconnected", false), (session.Device, session.StateString, session.Connection));

        pipe.Receive("Session:\nShowAllWaveforms\tTrue");
        Assert.True(session.ShowAllWaveforms);
        // The option message leaves the state where it was.
        Assert.Equal((byte)0, session.State);
    }

    [Fact]
    public void SessionStatesAreTheServersStateBytes()
    {
        var session = new SessionHandler(main);
        foreach (var (state, server, label) in new[] {
            (SessionHandler.StateEnum.INITIALIZESIMULATION, ASLConnector.ASLConnector.StateEnum.INITIALIZESIMULATION, "Starting"),
            (SessionHandler.StateEnum.SIMULATIONSTARTED, ASLConnector.ASLConnector.StateEnum.SIMULATIONSTARTED, "Started"),
            (SessionHandler.StateEnum.SIMULATING, ASLConnector.ASLConnector.StateEnum.SIMULATING, "Simulating"),
            (SessionHandler.StateEnum.PAUSED, ASLConnector.ASLConnector.StateEnum.PAUSED, "Paused") })
        {
            // Each client state must decode from the byte the server's matching enum member has.
            pipe.Receive("Session:\nASL5000\t" + (byte)server + "\t");
            Assert.Equal(((byte)state, label), (session.State, session.StateString));
        }
    }

    [Fact]
    public void NumericHandlerParsesRowsIncludingCommaDecimals()
    {
        var filtered = new FilteredHandler(main);
        var raw = new RawHandler(main);
        NumericEventArgs got = null, gotRaw = null;
        filtered.NewDataEvent += (s, e) => got = e;
        raw.NewDataEvent += (s, e) => gotRaw = e;
        filtered.Subscribe(new[] { "Pressure", "Flow" });
        // Subscribe sends the channel names separated by spaces, ending in a space.
        Assert.Equal("Filtered:\nPressure Flow ", pipe.Sent().Single());

        // Values are split by tabs and rows by newlines; "3,25" is read as 3.25 and "4e1" as 40.
        pipe.Receive("Filtered:\n1.5\t-2\n3,25\t4e1\n");
        pipe.Receive("Unknown:\n1\t2\n");   // no handler with this header
        pipe.Receive("no header");          // no line break: ignored

        // Data with the Filtered header never reaches the raw handler.
        Assert.Null(gotRaw);
        Assert.Equal(2, got.NewValues);
        Assert.Equal(new[] { 1.5, 3.25 }, got.Data["Pressure"]);
        Assert.Equal(new[] { -2.0, 40.0 }, got.Data["Flow"]);
        // Flow is the second column, position 1.
        Assert.Equal(1, filtered.GetPosition("Flow"));

        // the server turns a channel sent again off, and adds a new one after the others
        filtered.Subscribe(new[] { "Flow" });
        pipe.Receive("Filtered:\n1.5\n");
        Assert.Equal(new[] { "Pressure" }, got.Data.Keys);
        filtered.Subscribe(new[] { "Volume", "Flow" });
        pipe.Receive("Filtered:\n1.5\t0.5\t-2\n");
        Assert.Equal(new[] { 0.5, -2.0 }, new[] { got.Data["Volume"][0], got.Data["Flow"][0] });
        // Volume and Flow are added after Pressure, so Flow is now the third column.
        Assert.Equal(2, filtered.GetPosition("Flow"));
    }

    [Fact]
    public void ParameterHandlerTakesValuesAndTypeInfoAndSendsChanges()
    {
        var parameters = new ParameterHandler(main);
        parameters.Subscribe("(lung_model)", new[] { "compliance", "resistance" }, true);
        // The trailing true adds no word of its own to the message.
        Assert.Equal("Parameter:\nsubscribe (lung_model) compliance resistance ", pipe.Sent().Single());

        // first answer carries type and unit after each value, later ones the value only
        pipe.Receive("Parameter:\n(lung_model)\tcompliance\t30\t(float)\t(ml/cmH2O)\tresistance\t5\t(float)\t(cmH2O/L/s)");
        pipe.Receive("Parameter:\n(lung_model)\tcompliance\t35");
        pipe.Receive("Parameter:\n(spont_breath)\tbreathing_rate\t12");   // not subscribed: ignored

        var vars = parameters.Modules["(lung_model)"].Variables;
        Assert.Equal(("35", "(float)", "(ml/cmH2O)"), (vars["compliance"].Value, vars["compliance"].Type, vars["compliance"].Unit));
        Assert.Equal(("5", "(cmH2O/L/s)"), (vars["resistance"].Value, vars["resistance"].Unit));
        Assert.Equal(new[] { "(lung_model)" }, parameters.Modules.Keys);
        Assert.Single(pipe.Sent());    // received values are not sent back

        // Setting Value outside a batch sends a set message at once.
        vars["compliance"].Value = "40";
        Assert.Equal("Parameter:\nset (lung_model) compliance 40", pipe.Sent().Last());

        // a batch sends each variable once, with its last value
        parameters.BeginSet();
        vars["compliance"].Value = "45";
        vars["resistance"].Value = "8";
        vars["compliance"].Value = "50";
        parameters.EndSet();
        // compliance appears once with its last value, 50, not 45.
        Assert.Equal(new[] { "Parameter:\nbeginset (lung_model) compliance 50 resistance 8 ", "Parameter:\nendset" }, pipe.Sent().TakeLast(2));
    }

    [Fact]
    public async Task ConfigHandlerCollectsBlocksUntilComplete()
    {
        var config = new PipeConnector.ClientDataHandler.ConfigHandler(main);
        // GetConfigFile blocks until the reply is complete, so it runs on another task; WaitSent
        // makes sure the request went out before replies are fed in.
        var request = Task.Run(() => config.GetConfigFile("a.vr3", true));
        Assert.True(pipe.WaitSent());
        Assert.Equal("Config:\nverbosereadpart: a.vr3 (lung_model) (spont_breath)", pipe.Sent().Single());

        pipe.Receive("Config:\n(lung_model)\tcompliance\t30\tresistance\t5");
        pipe.Receive("Config:\n(spont_breath)\tbreathing_rate\t12\t");
        // 200 ms is long enough to show the call is still waiting after two blocks.
        await Task.Delay(200);
        Assert.False(request.IsCompleted);
        pipe.Receive("Config:\ncomplete");

        var modules = await request.WaitAsync(TimeSpan.FromSeconds(5));
        // Variables from both blocks are gathered under their modules, in the order they arrived.
        Assert.Equal(new[] { "(lung_model) compliance 30", "(lung_model) resistance 5", "(spont_breath) breathing_rate 12" },
            modules.SelectMany(m => m.Value.Variables.Select(v => $"{m.Key} {v.Key} {v.Value.Value}")));
    }
}

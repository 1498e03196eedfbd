using ASLFileHandler;
using LaerdalSimulatorAPI;
using PipeConnector.ClientDataHandler;
using ConfigHandler = PipeConnector.ClientDataHandler.ConfigHandler;

namespace Tests;

/// <summary>
/// One test per command family, each against its own start of the built ASLConnector program (see
/// AslProgram), driven through the PipeConnector client. The program serves the same pipe names as
/// PipeTests' in-process server, hence the shared collection.
/// </summary>
[Collection("Pipes")]
public class ProgramTests
{
    [Fact]
    public void Server_CloseIsAcknowledgedAndTheProgramExitsAfterTheLastClientLeft()
    {
        using var app = new AslProgram();
        app.Connect();
        app.WaitFor(() => app.Stdout.Contains("Client 'ProgramTests' connected"), "the program to log the client");

        double seconds = app.CloseAndWaitForExit(30);   // asserts "Server:\nACK" and exit code 0

        Assert.InRange(seconds, 5, 30);                  // it idles ~10 s after the last client left
        Assert.Contains("Closing application.", app.Stdout);
    }

    [Fact]
    public void Server_AClientThatDropsWithoutTheCloseIsRecoveredAndTheProgramExits()
    {
        using var app = new AslProgram();
        app.Connect();
        app.WaitFor(() => app.Stdout.Contains("Client 'ProgramTests' connected"), "the program to log the client");

        app.DropClient();

        app.WaitFor(() => app.Stdout.Contains("Client disconnected unexpectedly"), "the program to notice the lost client");
        app.WaitFor(() => app.Stdout.Contains("Closing application."), "the program to close", 30);
    }

    [Fact]
    public void Session_ConnectReportsStatesAndTheDeviceLabel()
    {
        using var app = new AslProgram();
        var session = new SessionHandler(app.Connect());

        session.Announce();
        app.WaitFor(() => app.Received.Any(m => m.StartsWith("Session:\n")), "the announcement's state report");
        session.Connect();
        // The client hands each message to the thread pool, so the handler's last state may be an earlier message's.
        app.WaitFor(() => app.Received.Any(m => m.StartsWith("Session:\nALM - ") && m.EndsWith("\t2\t")),
            "the device label with state 2 (CONNECTED)");
        Assert.Contains(app.Received, m => m.StartsWith("Session:\n") && m.EndsWith("\t1\t"));   // CONNECTING on the way
        app.CloseAndWaitForExit();
    }

    [Fact]
    public void Session_AStoredSettingComesBackAndIsReadBackAfterARestart()
    {
        using var settings = new StoredSettings();
        using (var app = new AslProgram())
        {
            var session = new SessionHandler(app.Connect());
            session.updateShowAllWaveforms("True");
            session.GetWaveformOption();
            app.WaitFor(() => app.Received.Contains("Session:\nShowAllWaveforms\tTrue\t"), "ShowAllWaveforms True from the program");
            app.CloseAndWaitForExit();
        }
        using (var app = new AslProgram())
        {
            var session = new SessionHandler(app.Connect());
            session.GetWaveformOption();
            app.WaitFor(() => app.Received.Contains("Session:\nShowAllWaveforms\tTrue\t"), "the stored True read back at start-up");
            app.CloseAndWaitForExit();
        }
    }

    [Fact]
    public void Parameter_SubscribeSendsValueTypeUnit_SetIsPushedBack_BadValueAndUnknownModuleAreLogged()
    {
        using var app = new AslProgram();
        var parameter = new ParameterHandler(app.Connect());
        static int RatePushes(AslProgram a) => a.Received.Count(m => m.StartsWith("Parameter:\n(spont_breath)\tbreathing_rate\t"));

        parameter.Subscribe("(spont_breath)", new[] { "breathing_rate" }, true);
        VariableData rate = parameter.Modules["(spont_breath)"].Variables["breathing_rate"];
        app.WaitFor(() => rate.Value != null, "the subscription's current value");
        Assert.Equal(("12", "(float)", "(bpm)"), (rate.Value, rate.Type, rate.Unit));

        parameter.Set("(spont_breath)", new[] { "breathing_rate" }, new[] { "20" });
        app.WaitFor(() => rate.Value == "20", "the new value pushed back");

        parameter.Set("(spont_breath)", new[] { "breathing_rate" }, new[] { "abc" });
        app.WaitFor(() => app.Stdout.Contains("Value abc for variable breathing_rate could not be parsed"), "the parse error in the log");
        // A later answer on the same connection: anything the bad set had pushed would have come before it.
        parameter.Subscribe("(spont_breath)", new[] { "spont_insp_pressure" }, true);
        app.WaitFor(() => parameter.Modules["(spont_breath)"].Variables["spont_insp_pressure"].Value == "8", "the second subscription");
        Assert.Equal("20", rate.Value);
        Assert.Equal(2, RatePushes(app));                // the subscription and the good set only

        parameter.Subscribe("(no_such_module)", new[] { "x" }, true);
        app.WaitFor(() => app.Stdout.Contains("Module (no_such_module)was not found"), "the unknown module in the log");
        Assert.DoesNotContain(app.Received, m => m.Contains("(no_such_module)"));
        app.CloseAndWaitForExit();
    }

    [Fact]
    public void Config_DiffAgainstAndVerboseReadOfAScenario()
    {
        using var app = new AslProgram();
        var config = new ConfigHandler(app.Connect());
        static string Value(Dictionary<string, ModuleData> modules, string module, string variable) => modules[module].Variables[variable].Value;

        // Against the start-up configuration (vars/ASl5000.vr3) the scenario differs: the current values come back.
        var before = app.Within(() => config.DiffAgainst("Asthma.vr3"), "DiffAgainst");
        // The client raises each message on its own pool thread, so lines may land just after "complete".
        app.WaitFor(() => (Value(before, "(lung_model)", "r_trachea_in"), Value(before, "(lung_model)", "r_trachea_out"),
            Value(before, "(lung_model)", "c_right_s0_a1"), Value(before, "(spont_breath)", "breathing_rate"),
            Value(before, "(spont_breath)", "spont_insp_pressure")) == ("5", "5", "50", "12", "8"), "the differing variables with their current values");
        Assert.False(before["(lung_model)"].Variables.ContainsKey("c_left_s0_a1"));   // 50 in both

        var read = app.Within(() => config.GetConfigFile("Asthma.vr3", true), "GetConfigFile");
        app.WaitFor(() => (Value(read, "(lung_model)", "r_trachea_in"), Value(read, "(lung_model)", "r_trachea_out"),
            Value(read, "(lung_model)", "c_right_s0_a1"), Value(read, "(spont_breath)", "breathing_rate"),
            Value(read, "(spont_breath)", "spont_insp_pressure")) == ("20", "25", "30", "20", "12"), "the (lung_model) and (spont_breath) blocks");
        Assert.Equal(new[] { "(lung_model)", "(spont_breath)" }, read.Keys.Order());
        app.WaitFor(() => app.Received.Count(m => m == "Config:\ncomplete") == 2, "two completes");

        // The scenario is now the current configuration: nothing differs.
        var after = app.Within(() => config.DiffAgainst("Asthma.vr3"), "DiffAgainst");
        Assert.Empty(after);
        app.CloseAndWaitForExit();
    }

    [Fact]
    public void PneumoThorax_InflateReachesTheLungdll()
    {
        using var app = new AslProgram();
        var pneumo = new PneumoHandler(app.Connect());

        pneumo.InflateRight();
        app.WaitFor(() => app.Stderr.Contains("Lungdll: LungDLLDecompressRight"), "the Lungdll's right decompress");
        pneumo.InflateLeft();
        app.WaitFor(() => app.Stderr.Contains("Lungdll: LungDLLDecompressLeft"), "the Lungdll's left decompress");
        Assert.Contains("PneumoThorax:\tright activated", app.Stdout);
        app.CloseAndWaitForExit();
    }

    [Fact]
    public void Laerdal_ConnectGivesManikinStateAndType_UnknownCommandIsLogged()
    {
        string previous = Environment.GetEnvironmentVariable("SAPS_ManikinServerName");
        Environment.SetEnvironmentVariable("SAPS_ManikinServerName", "SimMan1");
        try
        {
            using var app = new AslProgram(("BRIDGE_MANIKIN_TYPE", "SimBaby"));
            var main = app.Connect();
            var laerdal = new LaerdalHandler();
            main.AssignSpecificHandler(laerdal);

            laerdal.SubscribeType();
            laerdal.InvokeConnection();
            // The client hands each message to the thread pool, so the handler's last value may be an earlier message's.
            app.WaitFor(() => app.Received.Contains("Laerdal:\nManikinState:\t2\t") && app.Received.Contains("Laerdal:\nManikinType:\tSimBaby\t"),
                "ManikinState 2 and ManikinType SimBaby");
            Assert.Contains("invoked connection with Laerdal manikin server SimMan1", app.Stdout);

            laerdal.Disconnect();                        // "disconnect:" is not a command the program knows
            app.WaitFor(() => app.Stdout.Contains("called an unknown command disconnect:"), "the unknown command in the log");
            app.CloseAndWaitForExit();
        }
        finally
        {
            Environment.SetEnvironmentVariable("SAPS_ManikinServerName", previous);
        }
    }
}

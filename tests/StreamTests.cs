/*
 * Two groups of tests. StreamTests starts the built program and drives it through the pipe client,
 * checking the breath-by-breath, filtered and raw streams, their recording files, a rate change,
 * unsubscribing and the effect of the chosen volume conversion. StreamRulesTests calls the breath
 * and downsampling code in-process on hand-built traces whose expected values can be worked out by
 * hand. Private members are reached by reflection, and shared statics such as event subscribers,
 * subscriptions and the manikin flag are restored in finally blocks.
 */
using System.Collections.Concurrent;
using System.Reflection;
using ASLConnector;
using ASLBreathIndices = ASLConnector.Models.ASLBreathIndices;
using PipeConnector.ClientDataHandler;

namespace Tests;

/// <summary>Simulation data reaching a subscribed client of the running program.</summary>
[Collection("Pipes")]
public class StreamTests
{
    /// <summary>
    /// All handlers share one connection and are attached before Connect. Subscriptions are made
    /// only after the device reports state 2 and the simulation is started.
    /// </summary>
    [Fact]
    public void StreamsFollowTheLungModelAreRecordedAndStopWhenUnsubscribed()
    {
        using var program = new AslProgram();
        var main = program.Connect();
        var session = new SessionHandler(main);
        var parameter = new ParameterHandler(main);
        var breathByBreath = new BreathByBreathHandler(main);
        var filtered = new FilteredHandler(main);
        var raw = new RawHandler(main);
        var rates = new ConcurrentQueue<double>();
        var volumes = new ConcurrentQueue<double>();
        int filteredRows = 0, rawRows = 0;
        // Only the first value of each breath-by-breath message is kept.
        breathByBreath.NewDataEvent += (s, e) => { rates.Enqueue(e.Data["BreathRate"][0]); volumes.Enqueue(e.Data["TidalVolume"][0]); };
        filtered.NewDataEvent += (s, e) =>
        {
            // Only the subscribed columns may arrive.
            Assert.Equal(new[] { "Time", "TotalVolume" }, e.Data.Keys);
            // Interlocked is used because the client raises each message on a pool thread.
            Interlocked.Add(ref filteredRows, e.NewValues);
        };
        // Counts only raw rows with a positive volume, so empty rows don't satisfy the check.
        raw.NewDataEvent += (s, e) => Interlocked.Add(ref rawRows, e.Data["TotalVolume"].Count(v => v > 0));

        session.Connect();
        program.WaitFor(() => program.Received.Any(m => m.StartsWith("Session:\nALM - ") && m.EndsWith("\t2\t")), "the connected device");
        session.Simulate();
        breathByBreath.Subscribe(new[] { "BreathRate", "TidalVolume" });
        filtered.Subscribe(new[] { "Time", "TotalVolume" });
        raw.Subscribe(new[] { "Time", "TotalVolume" });

        // Waits for two breaths, and the scenario's 12/min is checked with a tolerance of ±1.
        program.WaitFor(() => rates.Count >= 2, "two breaths at the file's 12/min", 30);
        Assert.All(rates, rate => Assert.InRange(rate, 11, 13));
        Assert.All(volumes, volume => Assert.InRange(volume, 0.2, 1.5));   // L
        Assert.True(filteredRows > 0 && rawRows > 0, "no Filtered or Raw rows");
        string data = Path.Combine(AppContext.BaseDirectory, "ASLdata");
        // Each recording file needs more than two lines, so some data must have been written
        // beyond its first lines.
        Assert.True(File.ReadAllLines(Path.Combine(data, "data.rwa")).Length > 2, "no raw recording");
        Assert.True(File.ReadAllLines(Path.Combine(data, "processed.rwa")).Length > 2, "no filtered recording");
        Assert.StartsWith("TidalVolume\tBreathRate\t", File.ReadAllText(Path.Combine(data, "BreathByBreath.rwa")));

        parameter.Set("(spont_breath)", new[] { "breathing_rate" }, new[] { "20" });
        // Clearing the queue keeps breaths from before the change out of the count.
        rates.Clear();
        program.WaitFor(() => rates.Count(rate => rate >= 19 && rate <= 21) >= 2, "two breaths at 20/min", 30);

        filtered.Subscribe(new[] { "Time", "TotalVolume" });   // naming them again unsubscribes
        // The first second lets messages already in flight land before the count is taken.
        Thread.Sleep(1000);
        int before = filteredRows;
        Thread.Sleep(2000);
        // No rows may arrive over the next 2 s.
        Assert.Equal(before, filteredRows);

        session.EndSimulation();
        // Waits for the program to log the end of the simulation before closing.
        program.WaitFor(() => program.Stdout.Contains("Run Sim complete."), "the simulation to end", 15);
        program.CloseAndWaitForExit();
    }

    [Fact]
    public void FilteredVolumesFollowTheChosenConversion()
    {
        // The conversion is stored, so the stored settings are isolated for this test.
        using var settings = new StoredSettings();      // updateConversion stores its choice
        using var program = new AslProgram();
        var main = program.Connect();
        var session = new SessionHandler(main);
        var filtered = new FilteredHandler(main);
        var rows = new ConcurrentQueue<(double Time, double Pressure, double Volume)>();
        filtered.NewDataEvent += (s, e) =>
        {
            for (int i = 0; i < e.NewValues; i++)
                rows.Enqueue((e.Data["Time"][i], e.Data["AirwayPressure"][i], e.Data["TotalVolume"][i]));
        };
        session.Connect();
        program.WaitFor(() => program.Received.Any(m => m.StartsWith("Session:\nALM - ") && m.EndsWith("\t2\t")), "the connected device");
        session.Simulate();
        filtered.Subscribe(new[] { "Time", "AirwayPressure", "TotalVolume" });

        // The peak of the first whole breath (5 s at 12/min) that starts a second after the switch.
        (double Pressure, double Volume) PeakAfter(string conditions)
        {
            // PeakAfter switches the conversion, then looks at the window starting one second
            // after the newest row seen so far. It waits until rows pass 5.5 s beyond that start,
            // then takes the row with the highest volume within the first 5 s, which is one breath
            // at 12/min.
            session.updateConversion(conditions);
            double from = rows.Max(r => r.Time) + 1;
            program.WaitFor(() => rows.Any(r => r.Time > from + 5.5), $"a breath under {conditions}", 20);
            var peak = rows.Where(r => r.Time > from && r.Time <= from + 5).MaxBy(r => r.Volume);
            return (peak.Pressure, peak.Volume);
        }
        program.WaitFor(() => !rows.IsEmpty, "Filtered rows");
        // The three conversions are taken in turn, each measured on a breath after its own switch.
        var btps = PeakAfter("BTPS");
        var stpd = PeakAfter("STPD");
        var measured = PeakAfter("AM");

        // The device stand-in reports 22 °C and 101.325 kPa; the factors in mmHg and kelvin.
        double barometric = 101.325 * 7.500615613, ambient = 273.15 + 22;
        // 101.325 kPa × 7.500615613 is 760 mmHg. Airway pressure is converted at 0.73556 mmHg per
        // cmH2O and added to the barometric pressure.
        double Absolute(double pressure) => pressure * 0.73555912101 + barometric;
        // BTPS divides by the pressure less 47 mmHg of water vapour and scales from 295.15 K to
        // 310.15 K.
        double btpsFactor = Absolute(btps.Pressure) / (barometric - 47) * 310.15 / ambient;
        double stpdFactor = Absolute(stpd.Pressure) * 273.15 / (ambient * 760);
        // At zero airway pressure: STPD is 273.15 / 295.15 = 0.9255 and BTPS is 760 / 713 × 310.15
        // / 295.15 = 1.120, a ratio of about 0.826.
        Assert.InRange(stpd.Volume / btps.Volume, 0.8, 0.85);
        Assert.Equal(stpdFactor / btpsFactor, stpd.Volume / btps.Volume, 3);
        // The measured (AM) volume is the BTPS volume with its factor divided out, checked to
        // whole units.
        Assert.Equal(btps.Volume / btpsFactor, measured.Volume, 0);
        session.EndSimulation();
        program.WaitFor(() => program.Stdout.Contains("Run Sim complete."), "the simulation to end", 15);
        program.CloseAndWaitForExit();
    }
}

/// <summary>The rules the streams rest on, in-process.</summary>
public class StreamRulesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before each test.
    /// </summary>
    public StreamRulesTests() => AslStatics.Ensure();

    [Fact]
    public async Task BreathByBreathOfAKnownTrace()
    {
        // Two 4 s breaths at 0.01 s: 1.5 s inspiration to 500 mL, 2.5 s expiration, airway pressure 5
        var data = Enumerable.Range(0, 801).Select(i =>
        {
            // Each breath is 400 samples. Volume rises as a sine to 500 at t = 150 (1.5 s), then
            // decays with a 0.5 s time constant down to about 3.4 at t = 400.
            int t = i % 400;
            double volume = t <= 150 ? 500 * Math.Sin(Math.PI / 2 * t / 150) : 500 * Math.Exp(-(t - 150) / 50.0);
            return new ProcessedData { Time = i * 0.01, TotalVolume = volume, AirwayPressure = 5 };
        }).ToList();
        var indices = new ASLBreathIndices();
        indices.StartPatInspEffort.AddRange(new[] { -1, -1 });
        // The indices mark the phases the trace was built with: inspiration from 0 and 400, the
        // volume peak and start of expiration at 150 and 550, and the end of expiration at 400 and
        // 800.
        indices.StartInsp.AddRange(new[] { 0, 400 });
        indices.VolMax.AddRange(new[] { 150, 550 });
        indices.StartExp.AddRange(new[] { 150, 550 });
        indices.EndExp.AddRange(new[] { 400, 800 });
        var breaths = new List<double[]>();
        // Each array is copied when it is raised, so what was recorded stays as it was.
        NewBreathByBreathDataEventHandler record = (s, e) => breaths.Add((double[])e.DataArray.Clone());
        BreathByBreathDataHandler.NewDataEvent += record;
        try { await BreathByBreathDataHandler.GetBreathByBreathData(data, indices, 0.01); }
        finally { BreathByBreathDataHandler.NewDataEvent -= record; }

        Assert.Equal(2, breaths.Count);
        foreach (var values in breaths)
        {
            // A 4 s breath gives 60 / 4 = 15/min. 500 mL gives 0.5 L. 1.5 s / 2.5 s gives an I:E
            // ratio of 0.6. PEEP and PIP are both 5 because the pressure is constant.
            Assert.Equal(15, values[(int)Settings.BreathByBreathEnum.BREATHRATE]);
            Assert.Equal(0.5, values[(int)Settings.BreathByBreathEnum.TIDALVOLUME], 3);
            Assert.Equal(0.6, values[(int)Settings.BreathByBreathEnum.ITOERATIO], 3);
            Assert.Equal(5, values[(int)Settings.BreathByBreathEnum.PEEP], 3);
            Assert.Equal(5, values[(int)Settings.BreathByBreathEnum.PIP], 3);
        }
    }

    /// <summary>
    /// The private static manikin flag, switched on only for the duration of a single call.
    /// </summary>
    static readonly FieldInfo ManikinPresent = typeof(Settings).GetField("_manikinPresent", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>Two 4 s breaths at 0.01 s as in BreathByBreathOfAKnownTrace; airway pressure peaks at 8 half a second in.</summary>
    static List<ProcessedData> TwoBreaths(Func<int, double> musclePressure, Func<int, double> airwayPressure, Func<int, double> flow) =>
        Enumerable.Range(0, 801).Select(i =>
        {
            int t = i % 400;
            // The same volume shape as in BreathByBreathOfAKnownTrace. Muscle pressure, airway
            // pressure and flow come from the functions given, called with the absolute sample
            // index.
            double volume = t <= 150 ? 500 * Math.Sin(Math.PI / 2 * t / 150) : 500 * Math.Exp(-(t - 150) / 50.0);
            return new ProcessedData { Time = i * 0.01, TotalVolume = volume, MusclePressure = musclePressure(i), AirwayPressure = airwayPressure(i), TotalFlow = flow(i) };
        }).ToList();
    static ASLBreathIndices TwoBreathIndices(int effort0, int effort1)
    {
        var indices = new ASLBreathIndices();
        // StartPatInspEffort takes the two values given; the other phase indices are fixed.
        indices.StartPatInspEffort.AddRange(new[] { effort0, effort1 });
        indices.StartInsp.AddRange(new[] { 0, 400 });
        indices.VolMax.AddRange(new[] { 150, 550 });
        indices.StartExp.AddRange(new[] { 150, 550 });
        indices.EndExp.AddRange(new[] { 400, 800 });
        return indices;
    }
    static List<double[]> Record(Action run)
    {
        var breaths = new List<double[]>();
        NewBreathByBreathDataEventHandler record = (s, e) => breaths.Add((double[])e.DataArray.Clone());
        BreathByBreathDataHandler.NewDataEvent += record;
        // Unsubscribes in finally, so a throwing run leaves no recorder on the static event.
        try { run(); }
        finally { BreathByBreathDataHandler.NewDataEvent -= record; }
        return breaths;
    }

    [Fact]
    public void SpontaneousBreathWithAManikin()
    {
        // The patient pulls over the first second of each inspiration and again over the last 0.3 s
        // of expiration, where the airway pressure drops from 5 to 2; the flow is 5 in the first
        // breath and 10 in the second.
        var data = TwoBreaths(i => i % 400 < 100 || i % 400 >= 370 ? -3 : 0,
                              i => i % 400 >= 370 ? 2 : i % 400 == 50 ? 8 : 5,
                              i => i < 400 ? 5 : 10);
        ManikinPresent.SetValue(null, true);
        List<double[]> breaths;
        // Record takes an Action, so the task is waited on inside it. The effort indices 0 and 400
        // mark each breath's pull at the start of its inspiration.
        try { breaths = Record(() => BreathByBreathDataHandler.GetBreathByBreathData(data, TwoBreathIndices(0, 400), 0.01).GetAwaiter().GetResult()); }
        finally { ManikinPresent.SetValue(null, false); }

        Assert.Equal(2, breaths.Count);
        // a spontaneous breath takes its PEEP before the patient's pull, not at the end of expiration
        Assert.All(breaths, values => Assert.Equal(5, values[(int)Settings.BreathByBreathEnum.PEEP], 3));
        // the peak pressure is compensated with the flow at the peak of each breath's own inspiration
        static double Compensated(double flow) => 8 + 0.004 * flow * flow + 0.0397 * flow;
        // Compensated(5) = 8 + 0.1 + 0.1985 = 8.2985.
        Assert.Equal(Compensated(5), breaths[0][(int)Settings.BreathByBreathEnum.PIP], 6);
        // Compensated(10) = 8 + 0.4 + 0.397 = 8.797.
        Assert.Equal(Compensated(10), breaths[1][(int)Settings.BreathByBreathEnum.PIP], 6);
    }

    [Fact]
    public void SendBreathByBreathGivesEachBreathItsOwnPIP()
    {
        // Airway pressure peaks at 8 at sample 50 and at 12 at sample 450.
        var data = TwoBreaths(i => 0, i => i == 50 ? 8 : i == 450 ? 12 : 5, i => 0);
        var dto = new IngMar.SDK.DTO.BreathByBreathDTO();
        dto.Mechanics.AddRange(Enumerable.Range(1, 9).Select(v => new IngMar.SDK.DTO.BreathByBreathDTO.Mechanic { Value = v }));
        // The same DTO, with mechanics valued 1 to 9, is passed for both breaths.
        var breaths = Record(() => BreathByBreathDataHandler.SendBreathByBreath(data, new() { dto, dto }, TwoBreathIndices(-1, -1)));
        // Each breath's PIP must be its own peak, 8 and then 12.
        Assert.Equal(new[] { 8.0, 12.0 }, breaths.Select(values => values[(int)Settings.BreathByBreathEnum.PIP]));
    }

    [Fact]
    public void StreamingBreathByBreathRunsOnAfterFullResetAndReportsThePeakPressure()
    {
        const int Client = 77;
        var filter = DataHandler.FilterData;
        // Client 77 subscribes to F, VInsp, PIP and TPause.
        foreach (var value in new[] { IngMar.SDK.Constants.BreathByBreathDataID.F, IngMar.SDK.Constants.BreathByBreathDataID.VInsp,
                                      IngMar.SDK.Constants.BreathByBreathDataID.PIP, IngMar.SDK.Constants.BreathByBreathDataID.TPause })
            BreathByBreathDataHandler.Subscriptions.Addvalue((ushort)value, Client);
        try
        {
            // Filtered rows of three breaths at 0.01 s: 0.2 s at a flow of 30, a 0.1 s pause, 0.2 s at -30;
            // airway pressure 5. Each breath is reported when the next inspiration starts.
            var rows = new double[150, filter.NeededColumns];
            double volume = 0;
            for (int i = 0; i < 150; i++)
            {
                // Each breath is 50 samples: 20 at flow 30, 10 at 0 and 20 at -30.
                int t = i % 50;
                double flow = t < 20 ? 30 : t < 30 ? 0 : -30;
                // 30 / 60 × 0.01 × 1000 = 5 mL per sample, so volume rises 100 mL and returns to 0
                // each breath.
                volume += flow / 60 * 0.01 * 1000;
                void Set(IngMar.SDK.Constants.FilterData column, double value) => rows[i, filter.PositionMap[(int)column]] = value;
                Set(IngMar.SDK.Constants.FilterData.Time, i * 0.01);
                Set(IngMar.SDK.Constants.FilterData.P, 5);
                Set(IngMar.SDK.Constants.FilterData.V, volume);
                Set(IngMar.SDK.Constants.FilterData.PauseTime, 0);
                Set(IngMar.SDK.Constants.FilterData.FlowLowPass, flow);
            }
            BreathByBreathDataHandler.FullReset();      // a reset while the client stays subscribed
            // Three breaths but only two are reported, since the third has no following
            // inspiration. Each lasts 0.5 s, giving 120/min.
            var breaths = Record(() => BreathByBreathDataHandler.DoBreathByBreathData(rows));

            Assert.Equal(2, breaths.Count);
            Assert.All(breaths, values => Assert.Equal(120, values[(int)Settings.BreathByBreathEnum.BREATHRATE]));
            // the device stand-in is emulated: its PIP is the peak of the compensated pressure
            Assert.All(breaths, values => Assert.Equal(5 + 0.004 * 30 * 30 + 0.0397 * 30, values[(int)Settings.BreathByBreathEnum.PIP], 6));
        }
        finally
        {
            BreathByBreathDataHandler.Subscriptions.RemoveAll(Client);
            filter.RemoveAll(0);                         // the filtered columns the breath values asked for
        }
    }

    static readonly Type Connector = typeof(ASLConnector.ASLConnector);
    static ASLProcessedData Call(string method, ASLProcessedData data)
    {
        // Invokes a private static method of ASLConnector by name and blocks on its task.
        var task = (Task)Connector.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { data });
        task.GetAwaiter().GetResult();
        // Returns the task's result when it is a Task<ASLProcessedData>, otherwise null.
        return (task as Task<ASLProcessedData>)?.Result;
    }
    static ASLProcessedData Samples(double from, int count) =>
        new(Enumerable.Range(0, count).Select(i => new ProcessedData { Time = from + i * 0.01, TotalVolume = 100 }).ToList());

    [Fact]
    public void SmoothAndDownsampleKeepsItsSpacingAcrossBatches()
    {
        var times = new List<double>();
        double next = 1000;
        // The batches, of uneven size, continue one another in time: 173 samples, or 1.73 s.
        foreach (int count in new[] { 50, 37, 70, 16 })
        {
            var output = Call("SmoothAndDownsample", Samples(next, count));
            times.AddRange(output.Data.Select(d => d.Time).Where(t => t >= 1000));
            next += count * 0.01;
        }
        // At least 8 outputs from 1000 s on, all 0.16 s (16 samples) apart, including across batch
        // boundaries. This requires the position to carry over from one call to the next.
        Assert.True(times.Count >= 8);
        Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), step => Assert.Equal(0.16, step, 6));
    }

    [Fact]
    public void WriteLastWindowWithFewerThan20SamplesOverwritesOnlyTheTail()
    {
        // The window object is fetched once, so the assertions see only changes made to that same
        // object.
        var window = (ASLProcessedData)Connector.GetField("lastWindow", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Call("WriteLastWindow", Samples(0.01, 25));
        // 25 samples at 0.01 to 0.25 s, of which the last 20 are kept: 0.06 to 0.25 s.
        Assert.Equal(Enumerable.Range(6, 20).Select(t => (double)t), window.Data.Select(d => Math.Round(d.Time * 100)));
        Call("WriteLastWindow", Samples(2, 5));
        // 5 new samples at 2.00 to 2.04 s push out the 5 oldest, leaving 0.06 to 0.20 s followed
        // by the new 5.
        Assert.Equal(Enumerable.Range(6, 15).Select(t => (double)t).Concat(Enumerable.Range(200, 5).Select(t => (double)t)),
            window.Data.Select(d => Math.Round(d.Time * 100)));
    }
}

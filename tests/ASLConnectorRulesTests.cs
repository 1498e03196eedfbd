/*
 * Checks the program's rules through its own static classes. Parameter changes are spread over
 * several steps on a timer, and compliance is ramped through its inverse. Inductance is read from
 * a table between rows and columns, and an upload waits for the breath-effort lock. The tests also
 * cover breath-effort profiles, breath detection in volume traces, column bookkeeping in
 * ToProcessHandler, and the text that DataHandler.ReorganizeData builds. Every class first calls
 * AslStatics.Ensure so the shared statics exist before any manager is touched. The parameter tests
 * then reload the VR3 file, because each test changes module values that the next would otherwise
 * inherit.
 */
using System.Collections.Concurrent;
using ASLConnector;
using ASLFileHandler;
using Microsoft.Extensions.Configuration;

namespace Tests;

/// <summary>Joins the program's statics as MainHandler.Main does: the bridge client first, then the settings.</summary>
static class AslStatics
{
    /// <summary>
    /// Set only after both steps have run, so if Settings.Read throws, the next Ensure tries again
    /// while keeping the bridge client already made.
    /// </summary>
    static bool ready;
    public static void Ensure()
    {
        if (ready) return;
        // The null-coalescing assignment keeps a client that is already there instead of replacing
        // it.
        MainHandler.BridgeClient ??= new IngMar.SDK.Bridge.LaerdalBridgeClient();
        // The file is taken from the test output folder, not the working directory; the
        // ReorganizeData tests depend on its SamplingRate and DisplayRate.
        Settings.Read(new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build());
        ready = true;
    }
}

/// <summary>
/// Each test changes module variables through ASLParameterManager and checks the values that
/// result, either at once or after the ramp timer has run.
/// </summary>
public class ASLParameterManagerRulesTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this reload also undoes whatever the previous
    /// test set.
    /// </summary>
    public ASLParameterManagerRulesTests()
    {
        AslStatics.Ensure();
        ASLParameterManager.VR3Handler.MakeFromFile();            // every test starts from vars/ASl5000.vr3
        // 60000 / 90 - 100 is about 567 ms, so a four-step ramp has three timer ticks after the
        // first step and ends in under two seconds.
        Var("(spont_breath)", "breathing_rate").Value = "90";    // the ramp timer then ticks every 60000/90 - 100 ms
    }

    /// <summary>
    /// Shortcut for the variable object held by the manager, whose Value string the tests read and
    /// write.
    /// </summary>
    static VariableData Var(string module, string name) => ASLParameterManager.GetVariable(module, name);

    /// <summary>Sets target with StepsPerChange and returns every value the variable took until it reached it.</summary>
    static List<string> Ramp(string name, double target, int steps)
    {
        // Must be set before Set is called, since the number of steps is read from the module when
        // the change starts.
        Var("(lung_model)", "steps_per_change").Value = steps.ToString();
        var variable = Var("(lung_model)", name);
        // A concurrent queue because SendEvent is raised both on this thread and on the ramp
        // timer's thread.
        var seen = new ConcurrentQueue<string>();
        // Reads Value when the event is raised, so each entry is the value just applied at that
        // step.
        EventHandler record = (s, e) => seen.Enqueue(variable.Value);
        variable.SendEvent += record;
        ASLParameterManager.Set("(lung_model)", name, target, true);
        // Exactly one entry right after Set shows that only the first step ran on the calling
        // thread.
        Assert.Single(seen);                                      // the first step is applied at once
        // Invariant culture makes the expected string, such as "25" or "40", match Value on
        // machines whose decimal separator is a comma.
        string end = target.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Polls every 50 ms and gives up after 20 s in total; the assertion below then reports a
        // ramp that never finished.
        for (int waited = 0; variable.Value != end && waited < 20000; waited += 50) Thread.Sleep(50);
        variable.SendEvent -= record;
        Assert.Equal(end, variable.Value);
        // The list holds the first, synchronous step followed by each step taken on the timer.
        return seen.ToList();
    }

    [Fact]
    public void ResistanceRampsLinearlyInRoundedStepsFirstAtOnceTheRestOnTheTimer()
    {
        // (25 - 5) / 4 = 5 per step, so 10, 15, 20, 25; the last step equals the target exactly.
        Assert.Equal(new[] { "10", "15", "20", "25" }, Ramp("r_trachea_in", 25, 4));   // from 5
    }

    [Fact]
    public void ComplianceRampsThroughItsRoundedInverse()
    {
        // Compliance 20 is elastance 1000 / 20 = 50, and target 40 is 1000 / 40 = 25.
        Var("(lung_model)", "c_left_s0_a1").Value = "20";
        // elastance 50 -> 25 in 4 steps: 43.75, 37.5, 31.25, 25, rounded (to even) 44, 38, 31, 25
        var expected = new[] { 1000d / 44, 1000d / 38, 1000d / 31, 40 };
        // Values are parsed back to doubles so the comparison is on numbers, not on how 1000/44 is
        // printed; the last step is exactly 40.
        Assert.Equal(expected, Ramp("c_left_s0_a1", 40, 4).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void StepsPerChangeSetsAtOnceWithOneStepOrForAVariableThatIsNotRamped()
    {
        // Four steps would ramp a (lung_model) float, yet the two variables below must still
        // change at once.
        Var("(lung_model)", "steps_per_change").Value = "4";
        ASLParameterManager.Set("(parasitic_constants)", "cylinder_dead_space", 0.2, true);   // not (lung_model)/(spont_breath)
        ASLParameterManager.Set("(spont_breath)", "read_spont_breath_file_flag", 0, true);     // (int), not (float)
        // Read right after Set without waiting, so a value that had been ramped would not match
        // yet.
        Assert.Equal("0.2", Var("(parasitic_constants)", "cylinder_dead_space").Value);
        Assert.Equal("0", Var("(spont_breath)", "read_spont_breath_file_flag").Value);

        // With one step, even a ramped (lung_model) variable takes its target at once.
        Var("(lung_model)", "steps_per_change").Value = "1";
        ASLParameterManager.Set("(lung_model)", "r_left_in", 30, true);
        Assert.Equal("30", Var("(lung_model)", "r_left_in").Value);
    }

    [Fact]
    public void UnknownModuleIsLoggedAndNothingChanges()
    {
        // Joins module name, variable name and value for every variable, so a change to any value
        // alters the string.
        string Snapshot() => string.Join(";", ASLParameterManager.VR3Handler.Modules.SelectMany(m => m.Value.Variables.Select(v => m.Key + v.Key + "=" + v.Value.Value)));
        string before = Snapshot();
        // Console output is redirected to catch the log, and the finally block below restores it
        // even if Set throws.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            ASLParameterManager.Set("(no_module)", "r_trachea_in", 7.0);
        }
        finally { Console.SetOut(console); }
        Assert.Equal(before, Snapshot());
        // Only the start of the log line is matched.
        Assert.Contains("ParameterManager:\tERROR: Either the Module (no_module) or the Variable r_trachea_in", log.ToString());
    }

    /// <summary>
    /// Sets resistance and both compliances, lets AdjustInductance pick the value, and returns
    /// use_inductance_flag as a string.
    /// </summary>
    static string Inductance(string r, string cLeft, string cRight)
    {
        Var("(lung_model)", "r_trachea_in").Value = r;
        Var("(lung_model)", "c_left_s0_a1").Value = cLeft;
        Var("(lung_model)", "c_right_s0_a1").Value = cRight;
        ASLParameterManager.AdjustInductance();
        return Var("(lung_model)", "use_inductance_flag").Value;
    }

    /// <summary>
    /// First case: 0.5 + (2/3) * (0.15 - 0.5) = 0.2667 at four decimals. Second: 0.2 - 0.06 = 0.14.
    /// </summary>
    [Fact]
    public void InductanceBetweenRowsIsBilinear()
    {
        // R 7.5 is column 1.5; 1000/50 + 1000/50 = 40 is row 3.667: rows 3 and 4 give 0.5 and 0.15 at column 1.5
        Assert.Equal("0.2667", Inductance("7.5", "50", "50"));
        // 1000/25 + 1000/25 = 80 lies between the last two rows (50, 100): row 4.6 at column 1 is 0.2 + 0.6 * (0.1 - 0.2)
        Assert.Equal("0.14", Inductance("5", "25", "25"));
    }

    /// <summary>
    /// Sums of inverse compliances beyond the last row are held at that row, so only the column is
    /// interpolated.
    /// </summary>
    [Fact]
    public void InductanceOnTheLastRowInterpolatesOnlyTheResistance()
    {
        // 1000/10 + 1000/10 = 200 is past the last row (100): row 5 at column 1.5 is (0.1 + 0.035) / 2
        Assert.Equal("0.0675", Inductance("7.5", "10", "10"));
    }

    [Fact]
    public void AnUploadWritesTheFileOnlyOnceTheLungLockIsFree()
    {
        // The private static lock_timer is read by reflection; while it runs, an upload would be
        // deferred rather than done at once.
        var timer = (System.Timers.Timer)typeof(ASLParameterManager).GetField("lock_timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        for (int waited = 0; timer.Enabled && waited < 10000; waited += 50) Thread.Sleep(50);   // so this call uploads at once
        var state = typeof(ASLConnector.ASLConnector).GetProperty("State");
        string file = Path.Combine("vars", "CURRENT.VR3");
        // Deleted first, so the file existing afterwards proves that this upload wrote it.
        File.Delete(file);
        // The finally block puts the state back to UNCONNECTED, so tests that follow see an
        // unconnected program.
        state.SetValue(null, (byte)ASLConnector.ASLConnector.StateEnum.CONNECTED);
        try
        {
            Task upload;
            // BreathEffortHandler.mutex stays held for the whole using block, standing for a
            // profile being written.
            using (new HeldMutex(BreathEffortHandler.mutex))
            {
                // Run on another thread because UpdateVR3 is expected to block on the lock held
                // here.
                upload = Task.Run(ASLParameterManager.UpdateVR3);
                // Half a second is long enough for an unblocked upload to have written the file.
                Thread.Sleep(500);
                Assert.False(File.Exists(file));   // the effort profile is being written meanwhile
            }
            // Once the block has released the lock, the upload must finish within 5 s.
            Assert.True(upload.Wait(5000));
            Assert.True(File.Exists(file));
        }
        finally { state.SetValue(null, (byte)ASLConnector.ASLConnector.StateEnum.UNCONNECTED); }
    }
}

/// <summary>
/// BreathEffortHandler rebuilds PressureProfile when Rate or the other settings change.
/// </summary>
public class BreathEffortRulesTests
{
    [Fact]
    public void OneBreathHas512SamplesPerSecond()
    {
        // 30 breaths a minute is 2 s per breath, and 2 * 512 = 1024 samples.
        var effort = new BreathEffortHandler { Rate = 30 };   // 2 s
        Assert.Equal(1024, effort.PressureProfile.Count);
        // Sample i is at time i / 512 s, starting at 0.
        Assert.Equal(Enumerable.Range(0, 1024).Select(i => i / 512.0), effort.PressureProfile.Select(d => d.Time));
    }

    [Fact]
    public void InspirationPullsNegativeAndExpirationPushesPositive()
    {
        // rate 30: rise 26 % to sample 266, hold 6 % to 327, release 24 % to 573, then expiratory hold 20 % to 778
        var effort = new BreathEffortHandler { Rate = 30, ExpPressure = 2, ExpHold = 20 };
        // 26, 6, 24 and 20 % of 1024 samples are about 266, 61, 246 and 205, which gives the
        // cumulative ends 266, 327, 573 and 778.
        var p = effort.PressureProfile.Select(d => d.Pressure).ToList();
        Assert.Equal(0, p[0]);
        // Samples 0 to 573 cover rise, hold and release, so none of them may be positive.
        Assert.All(p.Take(574), v => Assert.True(v <= 0));
        Assert.Equal(-5, p[300]);           // InspPressure 5, held
        // Compared to three decimals, so a minimum that falls a rounding error short of -5 still
        // passes.
        Assert.Equal(-5, p.Min(), 3);
        // Sample 700 lies inside the expiratory hold from 574 to 778, so it equals ExpPressure.
        Assert.Equal(2, p[700]);
        Assert.Equal(2, p.Max());
        // From sample 779 on, after the expiratory hold, every sample is exactly zero.
        Assert.All(p.Skip(779), v => Assert.Equal(0, v));
    }

    [Fact]
    public void RateZeroGives2560Zeros()
    {
        // With no breath period there is nothing to shape, yet a profile of 2560 entries is still
        // produced.
        var effort = new BreathEffortHandler { Rate = 0 };
        Assert.Equal(2560, effort.PressureProfile.Count);
        Assert.All(effort.PressureProfile, d => { Assert.Equal(0, d.Pressure); Assert.Equal(0, d.Time); });
    }

    [Fact]
    public void AFastBreathWithAShortRiseAndHoldIsStillBuilt()
    {
        // rate 240: 128 samples, of which rise and hold take the first 41
        var effort = new BreathEffortHandler { Rate = 240 };
        // 240 a minute is 0.25 s per breath, and 0.25 * 512 = 128; (26 + 6) % of 128 is 40.96,
        // rounded to 41.
        Assert.Equal(128, effort.PressureProfile.Count);
        // The minimum still reaches -5, so the hold was reached even in so short a breath.
        Assert.Equal(-5, effort.PressureProfile.Min(d => d.Pressure));
    }

    [Fact]
    public void WhenTheLockIsHeldElsewhereTheProfileIsLeftAndNothingThrows()
    {
        var effort = new BreathEffortHandler { Rate = 30 };
        // The list reference is kept, so Assert.Same below can show it was never replaced.
        var profile = effort.PressureProfile;
        using (new HeldMutex(BreathEffortHandler.mutex))
        {
            Assert.Null(Record.Exception(() => effort.Rate = 20));   // each waits one second
            Assert.Null(Record.Exception(effort.FirstOrderEffort));
            Assert.Null(Record.Exception(effort.SecondOrderEffort));
            Assert.Null(Record.Exception(() => effort.Write()));
        }
        // While the lock was held, none of the four calls put a new profile in place.
        Assert.Same(profile, effort.PressureProfile);
    }
}

/// <summary>
/// Builds clean sinusoidal traces at 100 samples per second, so every trough and peak sits on a
/// known index.
/// </summary>
public class BreathParsingRulesTests
{
    const int Period = 300;            // samples per breath, 100 per second
    const double Tidal = 500;

    /// <summary>Volume of a clean sinusoidal breathing trace: minima at multiples of Period, peaks half way.</summary>
    static double Volume(int i) => Tidal / 2 * (1 - Math.Cos(2 * Math.PI * i / Period));
    /// <summary>
    /// Effort is negative during the first half of each period, while volume rises, and zero
    /// otherwise; at i = 75 it is -5.
    /// </summary>
    static double Effort(int i) => i % Period < Period / 2 ? -5 * Math.Sin(2 * Math.PI * i / Period) : 0;

    /// <summary>
    /// 3 * 300 + 60 = 960 samples, so the trough at 900 is inside the trace.
    /// </summary>
    const int Samples = 3 * Period + 60;   // three breaths, and the fourth under way

    [Fact]
    public async Task FastParseBreathCountsBreathsBetweenVolumeMinima()
    {
        // Only Time and TotalVolume are filled, which is all that FastParseBreath is given here.
        var raw = Enumerable.Range(0, Samples).Select(i => new RawData { Time = i / 100.0, TotalVolume = Volume(i) }).ToList();
        int breaths = await DataProcessor.FastParseBreath(raw, 4, 4, false);
        Assert.Equal(5, raw[0].TotalVolume);     // the first sample is lifted above the breath-start threshold
        // Three breaths lie between the four troughs found.
        Assert.Equal(3, breaths);
        // the lifted sample is taken as a peak, so the first trough is found just after it
        Assert.InRange(DataProcessor.MinimumVolIndices[0], 1, 2);
        // After the first trough near the start, troughs fall at every multiple of Period inside
        // the trace.
        Assert.Equal(new[] { 300, 600, 900 }, DataProcessor.MinimumVolIndices.Skip(1));
        // Peaks at 150, 450 and 750 are half way through each period, and index 0 is the lifted
        // first sample.
        Assert.Equal(new[] { 0, 150, 450, 750 }, DataProcessor.MaximumVolIndices);
    }

    [Fact]
    public async Task GetBreathIndicesMarksInspirationExpirationAndTheirEnds()
    {
        var data = Enumerable.Range(0, Samples).Select(i => new ProcessedData { Time = i / 100.0, TotalVolume = Volume(i), MusclePressure = Effort(i) }).ToList();
        var indices = await DataProcessor.GetBreathIndices(data, 2, 2, -0.1, false, 0.01);
        // three breaths (four minima); inspiration starts at each trough, expiration at each peak,
        // and each breath's expiration ends where the next one starts
        Assert.Equal(new[] { 300, 600 }, indices.StartInsp.Skip(1));
        Assert.InRange(indices.StartInsp[0], 1, 2);
        Assert.Equal(new[] { 150, 450, 750 }, indices.VolMax);
        Assert.Equal(new[] { 150, 450, 750 }, indices.StartExp);
        // Each breath's expiration ends at the next trough, and the last one at 900.
        Assert.Equal(new[] { 300, 600, 900 }, indices.EndExp);
    }

    [Fact]
    public async Task GetBreathIndicesFindsAnEffortThatStartsBeforeInspiration()
    {
        // the muscle pulls from 20 samples before each volume trough
        static double EarlyEffort(int i) => (i + 20) % Period < Period / 2 ? -8 * Math.Sin(2 * Math.PI * ((i + 20) % Period) / Period) : 0;
        // Shifting the index by 20 moves the start of each effort to 280, 580 and 880.
        var data = Enumerable.Range(0, Samples).Select(i => new ProcessedData { Time = i / 100.0, TotalVolume = Volume(i), MusclePressure = EarlyEffort(i) }).ToList();
        var indices = await DataProcessor.GetBreathIndices(data, 2, 2, -0.1, false, 0.01);
        Assert.Equal(new[] { 300, 600 }, indices.StartInsp.Skip(1));
        // the first breath's effort began before the trace did
        Assert.Equal(new[] { false, true, true }, indices.PatientEffortDetected);
        // 280 and 580 are 20 samples before the troughs at 300 and 600.
        Assert.Equal(new[] { 280, 580 }, indices.StartPatInspEffort.Skip(1));
    }

    [Fact]
    public async Task FastParseBreathAtTheEndOfTheSimulationClosesTheLastPeak()
    {
        // a later chunk, ending just after a peak that has not fallen far enough to be confirmed
        var raw = Enumerable.Range(0, 453).Select(i => new RawData { Time = 10 + i / 100.0, TotalVolume = Volume(i) }).ToList();
        // The last argument is true here, unlike the other FastParseBreath call above.
        await DataProcessor.FastParseBreath(raw, 4, 4, true);
        // Volume(0) is 0, and in this call the first sample is left unchanged.
        Assert.Equal(0, raw[0].TotalVolume);
        // The peak at 450 is recorded even though the trace ends at 452, only two samples later.
        Assert.Equal(new[] { 150, 450 }, DataProcessor.MaximumVolIndices);
        // Only one trough, at 300, lies inside this chunk.
        Assert.Equal(new[] { 300 }, DataProcessor.MinimumVolIndices);
    }
}

/// <summary>
/// ToProcessHandler keeps, for each thread, the value numbers it asked for, and for all threads
/// together a column for each value still needed.
/// </summary>
public class ToProcessHandlerRulesTests
{
    public ToProcessHandlerRulesTests() => AslStatics.Ensure();

    /// <summary>
    /// Seven values, named v0 to v6, with units u0 to u6.
    /// </summary>
    static ToProcessHandler NewHandler() => new(7, new NumericValues
    {
        name = Enumerable.Range(0, 7).Select(i => "v" + i).ToList(),
        unit = Enumerable.Range(0, 7).Select(i => "u" + i).ToList(),
    });

    [Fact]
    public void ColumnsFollowValueNumberWhileOrdersKeepRequestOrder()
    {
        var handler = NewHandler();
        int changes = 0;
        handler.ChangeEvent += (s, e) => changes++;
        foreach (ushort v in new ushort[] { 6, 2, 4, 2 }) handler.Addvalue(v, 1);   // the repeated 2 changes nothing
        handler.Addvalue(4, 2);                                                    // already a column
        // Only the first requests for 6, 2 and 4 raise ChangeEvent; the repeated 2 and thread 2's
        // request for 4 raise none.
        Assert.Equal(3, changes);
        Assert.Equal(3, handler.NeededColumns);
        // Columns go by ascending value number, so 2, 4 and 6 get columns 0, 1 and 2; -1 marks a
        // value that has no column.
        Assert.Equal(new short[] { -1, -1, 0, -1, 1, -1, 2 }, handler.PositionMap);
        Assert.Equal(new[] { "v2", "v4", "v6" }, handler.DataInfo.Select(d => d.Name));
        // With true, the values come in the order thread 1 asked for them; without it, as columns:
        // 6 is column 2, 2 is column 0, 4 is column 1.
        Assert.Equal(new byte[] { 6, 2, 4 }, handler.ReturnOrder(1, true));
        Assert.Equal(new byte[] { 2, 0, 1 }, handler.ReturnOrder(1));
        // Thread 2 asked only for 4, which is column 1.
        Assert.Equal(new byte[] { 1 }, handler.ReturnOrder(2));
    }

    [Fact]
    public void RemovingTheLastDependantDropsTheColumnAndShiftsTheLaterOnes()
    {
        var handler = NewHandler();
        foreach (ushort v in new ushort[] { 2, 4, 6 }) handler.Addvalue(v, 1);
        handler.Addvalue(4, 2);
        // The column stays while any thread still needs the value.
        handler.RemoveValue(4, 1);
        Assert.True(handler.ToProcess[4]);          // thread 2 still needs it
        handler.RemoveValue(4, 2);
        Assert.False(handler.ToProcess[4]);
        // Once 4 is gone, 6 moves from column 2 to column 1.
        Assert.Equal(new short[] { -1, -1, 0, -1, -1, -1, 1 }, handler.PositionMap);
        Assert.Equal(2, handler.NeededColumns);
        Assert.Equal(new[] { "v2", "v6" }, handler.DataInfo.Select(d => d.Name));
        Assert.Equal(new byte[] { 2, 6 }, handler.ReturnOrder(1, true));   // the client no longer gets 4
    }

    [Fact]
    public void RemoveAllKeepsOnlyWhatOtherThreadsNeed()
    {
        var handler = NewHandler();
        foreach (ushort v in new ushort[] { 1, 3, 5 }) handler.Addvalue(v, 1);
        handler.Addvalue(5, 2);
        // Drops 1 and 3, which only thread 1 needed, and keeps 5 because thread 2 still needs it.
        handler.RemoveAll(1);
        // 5 is the only value left, so it moves to column 0.
        Assert.Equal(new short[] { -1, -1, -1, -1, -1, 0, -1 }, handler.PositionMap);
        Assert.Equal(1, handler.NeededColumns);
        Assert.Equal(new byte[] { 0 }, handler.ReturnOrder(2));
        Assert.Throws<KeyNotFoundException>(() => handler.ReturnOrder(1));   // no order is left for thread 1
    }

    [Fact]
    public void WithoutNamesAndUnitsValuesAreStillAdded()
    {
        // NumericValues is null here, so there are no names or units to copy into DataInfo.
        var handler = new ToProcessHandler(7, null);
        handler.Addvalue(4, 1);
        handler.Addvalues(new byte[] { 2 }, 1);
        // Value 2 is column 0 and value 4 is column 1, by value number, whatever order they were
        // added in.
        Assert.Equal(new short[] { -1, -1, 0, -1, 1, -1, -1 }, handler.PositionMap);
        Assert.Equal(new byte[] { 4, 2 }, handler.ReturnOrder(1, true));
        Assert.All(handler.DataInfo, d => Assert.Null(d.Name));
    }

    [Fact]
    public void AChangeThatThrowsLeavesTheDataLockFree()
    {
        var handler = NewHandler();
        // Value 7 is one past the seven values made by NewHandler.
        Assert.Throws<IndexOutOfRangeException>(() => handler.Addvalue(7, 1));   // values run 0 to 6
        handler.ChangeEvent += (s, e) => throw new InvalidOperationException();
        // ChangeEvent is raised while the data lock is held, so the handler's exception leaves
        // that section early.
        Assert.Throws<InvalidOperationException>(() => handler.Addvalue(3, 1));
        Assert.Throws<InvalidOperationException>(() => handler.RemoveAll(1));
        bool free = false;
        // Checked from a new thread because a Mutex is reentrant for its owner: this thread could
        // take it again even if it had never been released.
        var dataThread = new Thread(() =>
        {
            free = DataHandler.DataMutex.WaitOne(1000);
            // Released on the thread that took it, as a Mutex requires, so tests that follow are
            // not blocked.
            if (free) DataHandler.DataMutex.ReleaseMutex();
        });
        dataThread.Start();
        dataThread.Join();
        Assert.True(free);
    }
}

public class ReorganizeDataRulesTests
{
    public ReorganizeDataRulesTests() => AslStatics.Ensure();

    /// <summary>
    /// Each cell is 100 * row + column, so a value shows where it came from; row 16, column 2 is
    /// 1602.
    /// </summary>
    static double[,] Table(int rows, int columns)
    {
        var table = new double[rows, columns];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++) table[r, c] = 100 * r + c;
        return table;
    }

    [Fact]
    public void DownSampleKeepsEvery16thRowInTheOrderMapsColumnOrder()
    {
        // Rows 0, 16 and 32 of 33 are kept, with columns 2 then 0; each value ends in a tab and
        // each row in a newline.
        Assert.Equal("2\t0\t\n1602\t1600\t\n3202\t3200\t\n", DataHandler.ReorganizeData(Table(33, 3), true, new byte[] { 2, 0 }));
    }

    [Fact]
    public void OneRowFollowsTheOrderMap()
    {
        // The order map picks 30, 10 and 30, so one index may appear more than once.
        Assert.Equal("30\t10\t30\t\n", DataHandler.ReorganizeData(new double[] { 10, 20, 30 }, new byte[] { 2, 0, 2 }));
    }

    [Fact]
    public void FlaggedColumnsAtTheDisplayRate()
    {
        // SamplingRate 128 / DisplayRate 8 in appsettings.json: every 16th row, columns flagged true
        Assert.Equal("0\t2\t\n1600\t1602\t\n", DataHandler.ReorganizeData(Table(32, 3), new[] { true, false, true }));
    }
}

/*
 * Checks the data path's rules in-process: the moving-average filter, real-time processing when
 * the analysis entry belongs to another breath, per-row conversion factors, the STPD factor after
 * a reset and the manikin pressure compensation on filtered data. Private members are reached by
 * reflection. Static state is changed for a test and put back in finally blocks, because every
 * test in the process shares it: DataHandler's lists, event subscribers, the bridge client, the
 * INI handler and the manikin flag.
 */
using System.Reflection;
using ASLConnector;
using RawData = ASLConnector.RawData;
using VarsForAnalysis = ASLConnector.Models.VarsForAnalysis;
using ASLFileHandler;
using IngMar.SDK.Bridge;

namespace Tests;

/// <summary>The conversions, smoothing and manikin compensation on the data path, in-process.</summary>
public class DataPathRulesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test touches the
    /// statics.
    /// </summary>
    public DataPathRulesTests() => AslStatics.Ensure();

    [Fact]
    public void MovingAverageOfARampIsTheRampUpToItsEnds()
    {
        // The filter is private and static, so it is fetched by reflection and invoked with a null
        // target.
        var filter = typeof(CreateProcessedData).GetMethod("MovingAverageFilter", BindingFlags.NonPublic | BindingFlags.Static);
        var ramp = Enumerable.Range(0, 30).Select(i => (double)i).ToList();
        // Invoke returns object, so the result is cast. The window here is 11 samples over a ramp
        // of 0 to 29.
        var smoothed = (double[])filter.Invoke(null, new object[] { ramp, 11 });
        // A centred mean of a straight line is its middle value, so the whole output, ends
        // included, must equal the input. Rounding to 9 places absorbs floating error.
        Assert.Equal(ramp, smoothed.Select(v => Math.Round(v, 9)));
    }

    [Fact]
    public async Task RealtimeProcessingTakesTheFirstVarsWhenNoneMatchTheBreath()
    {
        // samples of breath 2, while the analysis entry is breath 1's: 1 mL a sample, SamplePeriod 0.6 (dt 0.01)
        var raw = Enumerable.Range(1, 20).Select(i => new RawData { Time = i * 0.01, BreathFileNumber = 2, Chamber1Volume = i * 0.0005, Chamber2Volume = i * 0.0005 }).ToList();
        // The only analysis entry is for breath 1 while every sample is from breath 2, so
        // processing has to fall back to this first entry.
        var vars = new List<VarsForAnalysis> { new() { BreathFileNum = 1, SamplePeriod = 0.6, Pbaro = 101.325, GasTemp = 22, CLeft = 50, CRight = 50 } };
        // Clears state left by earlier runs so that this batch is treated as fresh.
        CreateProcessedData.Reset();
        var processed = await CreateProcessedData.ProcessDataRealtime(raw, vars, (ushort)Settings.ConditionsEnum.AM);
        Assert.Equal(20, processed.Data.Count);
        // Each sample adds 0.0005 to each of the two chambers, 0.001 in all, every 0.01 s, giving
        // the expected flow of 0.1. The first row is left out of the check.
        Assert.All(processed.Data.Skip(1), d => Assert.Equal(0.1, d.TotalFlow, 9));
    }

    [Fact]
    public void ConversionScalesTheRowsItHasFactorsFor()
    {
        var rows = new double[3, 11];
        for (int r = 0; r < 3; r++) rows[r, 6] = rows[r, 10] = 100;
        // Row r is scaled by factor r where one exists: 100 × 2 = 200 and 100 × 3 = 300, while the
        // third row has no factor and stays 100. Both column 6 and column 10 get the same factor.
        DataHandler.ApplyConversion(new[] { 2.0, 3.0 }, rows);     // NewValues 2 of a 3-row array
        Assert.Equal(new[] { 200.0, 300.0, 100.0 }, Enumerable.Range(0, 3).Select(r => rows[r, 6]));
        Assert.Equal(new[] { 200.0, 300.0, 100.0 }, Enumerable.Range(0, 3).Select(r => rows[r, 10]));
    }

    [Fact]
    public void AfterResetANewRunsBreathUsesItsOwnAnalysisEntry()
    {
        // This entry has the same breath number as the next one but a different pressure, so
        // reading it after Reset would change the factor.
        DataHandler.VarsForAnalysisList.Add(new VarsForAnalysis { BreathFileNum = 1, Pbaro = 90, GasTemp = 20 });       // the last run
        DataHandler.Reset();
        DataHandler.VarsForAnalysisList.Add(new VarsForAnalysis { BreathFileNum = 1, Pbaro = 101.325, GasTemp = 20 });  // this run's, as HandleRawData adds it
        try
        {
            var row = new double[1, 11];
            // One row with column 9 set to 1, passed with breath number 1.
            row[0, 9] = 1;
            // STPD at 760 mmHg and 20 °C
            Assert.Equal(273.15 / 293.15, DataHandler.GetSTPDFactorArray(1, row)[0], 5);
        }
        finally { DataHandler.Reset(); }
    }

    /// <summary>Raises the manikin type change with a bridge client reporting the given age, as a connect does.</summary>
    static void ManikinOfAge(string age)
    {
        // The program's own client is kept so it can be put back.
        var bridge = MainHandler.BridgeClient;
        // The variable is set only around the constructor and cleared in finally, so it cannot
        // leak into later tests.
        Environment.SetEnvironmentVariable("BRIDGE_MANIKIN_AGE", age);
        try { MainHandler.BridgeClient = new LaerdalBridgeClient(); }
        finally { Environment.SetEnvironmentVariable("BRIDGE_MANIKIN_AGE", null); }
        // Connect runs on the kept client while the new one is installed in MainHandler, and the
        // kept client is restored even if Connect throws.
        try { bridge.Connect("manikin"); }
        finally { MainHandler.BridgeClient = bridge; }
    }

    [Fact]
    public void FilteredCompensationFollowsTheManikinAge()
    {
        _ = FilteredDataHandler.Subscriptions;       // its handler listens from here on
        try
        {
            ManikinOfAge("Baby");
            // Baby coefficients at 10: 0.0338 × 100 + 0.1886 × 10 = 3.38 + 1.886 = 5.266.
            Assert.Equal(0.0338 * 100 + 0.1886 * 10, FilteredDataHandler.GetPressureCompensation(10), 9);
        }
        finally { ManikinOfAge("Adult"); }
        // Adult is restored in finally so that later tests see adult coefficients: 0.004 × 100 +
        // 0.0397 × 10 = 0.797.
        Assert.Equal(0.004 * 100 + 0.0397 * 10, FilteredDataHandler.GetPressureCompensation(10), 9);
    }

    [Fact]
    public void FilteredCompensationWithoutAirwayPressureLeavesTheOtherColumns()
    {
        const int Client = 200;
        var subscriptions = DataHandler.FilterData;
        var manikinPresent = typeof(Settings).GetField("_manikinPresent", BindingFlags.NonPublic | BindingFlags.Static);
        var ini = MainHandler.INIHandler;
        using var dir = new TempDir();
        // A lung.ini whose only variable sets the stand-alone flag to 0, read by the INI handler
        // swapped in below.
        dir.Write("lung.ini", VR3ConfigHandlerTests.Header + "(_ini_computer)\tStand alone\t(int)\tglobal_stand_alone_flag\t=\t0\t()\t()\t()\n");
        var outputs = new List<double[,]>();
        NewContinuousDataEventHandler record = (s, e) => outputs.Add(e.DataArray);
        ManikinOfAge("Adult");
        // Client 200 subscribes to Time and TotalFlow only.
        subscriptions.Addvalue((ushort)Settings.FilteredEnum.TIME, Client);
        subscriptions.Addvalue((ushort)Settings.FilteredEnum.TOTALFLOW, Client);
        // Airway pressure is not being processed, which is the case this test exists for; the
        // check fails early if another test left it subscribed.
        Assert.False(subscriptions.ToProcess[(int)Settings.FilteredEnum.AIRWAYPRESSURE]);
        try
        {
            MainHandler.INIHandler = new INIConfigHandler(dir.Path);
            MainHandler.INIHandler.MakeFromFile();
            // The private manikin flag is switched on so that compensation applies.
            manikinPresent.SetValue(null, true);
            // DataHandler records the full 17-column rows of the program's stream, not this compact layout
            FilteredDataHandler.NewDataEvent -= DataHandler.HandleFilteredData;
            FilteredDataHandler.NewDataEvent += record;
            // 128 samples a second; the volume rises 1 mL a sample, a flow of 7.68 L/min
            var rows = new double[64, 14];
            for (int i = 0; i < 64; i++) { rows[i, 0] = (i + 1) / 128.0; rows[i, 6] = i + 1; }
            // A 64-row batch with time in column 0 and volume in column 6.
            FilteredDataHandler.DoFilterData(rows);
        }
        finally
        {
            // The recorder is removed before DataHandler's handler is re-added, returning the
            // event to its usual single subscriber.
            FilteredDataHandler.NewDataEvent -= record;
            FilteredDataHandler.NewDataEvent += DataHandler.HandleFilteredData;
            manikinPresent.SetValue(null, false);
            MainHandler.INIHandler = ini;
            // Drops every subscription made under this client number.
            subscriptions.RemoveAll(Client);
        }
        // Exactly one batch must have been raised.
        var output = Assert.Single(outputs);
        // every Time is a sample's own time, a whole number of 1/128 s
        Assert.All(Enumerable.Range(0, output.GetLength(0)), r => Assert.Equal(Math.Round(output[r, 0] * 128), output[r, 0] * 128, 9));
        // With only Time and TotalFlow subscribed, TotalFlow is column 1, and some row must show
        // about 7.68 L/min.
        Assert.Contains(Enumerable.Range(0, output.GetLength(0)), r => Math.Abs(output[r, 1] - 7.68) < 0.01);
    }
}

/*
 * Tests VR3ConfigHandler by writing small tab-separated vr3 texts built by Vr3 into a temporary
 * directory and reading them back. Each test reads with MakeFromFile or MakePartFromFile, then
 * checks the parsed variables, the renaming and truncation applied to (spont_breath), in-place
 * partial updates and their events, a write-then-read round trip, and diffs against files under
 * vars/scenarios.
 */
using ASLFileHandler;

namespace Tests;

public class VR3ConfigHandlerTests
{
    /// <summary>
    /// Column legend placed ahead of the rows: module, description, type, name, "=", value, units,
    /// min, max, all tab-separated.
    /// </summary>
    internal const string Header = "/*(module) Variable Description:\t(type)\tvariable_name\t=\tvalue\t(units)\t(min value)\t(max value)  */\n\n";

    /// <summary>
    /// Defaults give compliance 30 and rate 12.7. The row for "(other)" is a module that must not
    /// be read, and the labview_only_variables row must end the read, so after_stop behind it is
    /// never kept. Passing rate "fast" yields a file whose rate cannot parse.
    /// </summary>
    internal static string Vr3(string compliance = "30", string rate = "12.7") => Header +
        $"(lung_model)\tCompliance\t(float)\tcompliance\t=\t{compliance}\t(ml/cmH2O)\t(0)\t(200)\n" +
        "(lung_model)\tResistance\t(float)\tresistance\t=\t5\t(cmH2O/L/s)\n" +
        $"(spont_breath)\tRate\t(int)\tspontaneous_breathing_rate\t=\t{rate}\t(bpm)\n" +
        "(spont_breath)\tEffort\t(int)\tspont_breath_esophageal_pressure\t=\t8\t(cmH2O)\n" +
        "(spont_breath)\tRise\t(int)\tspont_inspire_percent\t=\t25\t(percent)\n" +
        "(spont_breath)\tFall\t(int)\tspont_expire_percent\t=\t40.9\t(percent)\n" +
        "(spont_breath)\tPause\t(int)\tspont_pause_percent\t=\t5\t(percent)\n" +
        "(spont_breath)\tInput file\t(char)\tspont_breath_input_file_name\t=\tbreath.in\t()\n" +
        "(spont_breath)\tRead file\t(int)\tread_spont_breath_file_flag\t=\t0\t()\n" +
        "(spont_breath)\tHold\t(float)\tinsp_hold\t=\t3\t(percent)\n" +
        "(other)\tNot read\t(int)\tother_var\t=\t1\t()\n" +
        "(labview_constants)\tlabview_only_variables\t(int)\tlv_flag\t=\t1\t()\n" +
        "(lung_model)\tAfter the stop\t(float)\tafter_stop\t=\t1\t()\n";

    /// <summary>
    /// Throws KeyNotFoundException when the module or variable is absent, so a missing key fails
    /// the test.
    /// </summary>
    static string Value(ConfigHandler h, string module, string name) => h.Modules[module].Variables[name].Value;

    [Fact]
    public void MakeFromFileReadsTheRowsAndAdaptsSpontBreath()
    {
        using var dir = new TempDir();
        var handler = new VR3ConfigHandler();
        handler.MakeFromFile(dir.Write("a.vr3", Vr3()));

        var compliance = handler.Modules["(lung_model)"].Variables["compliance"];
        Assert.Equal(("(float)", "30", "(ml/cmH2O)", "(lung_model)", "compliance"),
            (compliance.Type, compliance.Value, compliance.Unit, compliance.Module, compliance.Variable));
        // (spont_breath): renamed to the remote control's names, retyped float, truncated to a byte
        var spont = handler.Modules["(spont_breath)"].Variables;
        // 12.7 is truncated to 12, not rounded to 13.
        Assert.Equal("12", spont["breathing_rate"].Value);
        Assert.Equal("(float)", spont["breathing_rate"].Type);
        // Mapped by source name: esophageal pressure 8 becomes spont_insp_pressure, inspire
        // percent 25 becomes insp_rise, and expire percent 40.9 is cut to 40 as exp_rise.
        Assert.Equal(("8", "25", "40", "5"), (spont["spont_insp_pressure"].Value, spont["insp_rise"].Value, spont["exp_rise"].Value, spont["spont_pause_percent"].Value));
        Assert.Equal("(float)", spont["spont_pause_percent"].Type);
        Assert.DoesNotContain("spontaneous_breathing_rate", spont.Keys);
        // The file holds breath.in and flag 0, yet both are replaced.
        Assert.Equal(("current.in", "1"), (spont["spont_breath_input_file_name"].Value, spont["read_spont_breath_file_flag"].Value));
        // defaults for what the file lacks; the file's own value wins
        Assert.Equal(("10", "0", "0", "0", "3"), (spont["insp_release"].Value, spont["exp_hold"].Value, spont["exp_release"].Value, spont["spont_exp_pressure"].Value, spont["insp_hold"].Value));
        // modules not listed are skipped; a labview_only_variables row ends the read
        Assert.Equal(new[] { "(lung_model)", "(spont_breath)" }, handler.Modules.Keys.Order());
        // after_stop is a (lung_model) row, but it follows the labview row, so it is absent.
        Assert.DoesNotContain("after_stop", handler.Modules["(lung_model)"].Variables.Keys);
    }

    [Fact]
    public void AReadClosesTheFileAlsoWhenAValueFailsToParse()
    {
        using var dir = new TempDir();
        // The two files differ only in the rate value.
        string good = dir.Write("a.vr3", Vr3()), bad = dir.Write("b.vr3", Vr3(rate: "fast"));
        new VR3ConfigHandler().MakeFromFile(good);
        Assert.Throws<FormatException>(() => new VR3ConfigHandler().MakeFromFile(bad));
        foreach (string file in new[] { good, bad })
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();   // throws while a reader still has it open
    }

    [Fact]
    public void MakePartFromFileUpdatesOnlyTheListedModulesInPlace()
    {
        using var dir = new TempDir();
        var handler = new VR3ConfigHandler();
        handler.MakeFromFile(dir.Write("a.vr3", Vr3()));
        var compliance = handler.Modules["(lung_model)"].Variables["compliance"];
        int sent = 0, begun = 0, ended = 0;
        compliance.SendEvent += (s, e) => sent++;
        handler.BeginRead += (s, e) => begun++;
        handler.EndRead += (s, e) => ended++;

        // The second file changes both compliance (45) and rate (20), but only (lung_model) is
        // listed.
        handler.MakePartFromFile(dir.Write("b.vr3", Vr3(compliance: "45", rate: "20")), new List<string> { "(lung_model)" });

        // The existing object is updated rather than replaced, so handlers attached to it stay
        // attached.
        Assert.Same(compliance, handler.Modules["(lung_model)"].Variables["compliance"]);
        Assert.Equal(("45", 1), (compliance.Value, sent));
        // Still 12 from the first file, because (spont_breath) was not listed.
        Assert.Equal("12", Value(handler, "(spont_breath)", "breathing_rate"));
        // One partial read raises exactly one BeginRead and one EndRead.
        Assert.Equal((1, 1), (begun, ended));
    }

    [Fact]
    public void WriteFullWritesCurrentVr3ThatReadsBackTheSame()
    {
        using var dir = new TempDir().Enter();
        dir.Write("vars/ASl5000.vr3", Vr3());
        var handler = new VR3ConfigHandler();
        // Only vars/ASl5000.vr3 was written, and the parameterless read picks it up.
        handler.MakeFromFile();
        handler.Modules["(lung_model)"].Variables["resistance"].Value = "20";

        handler.WriteFull();

        var reread = new VR3ConfigHandler();
        reread.MakeFromFile(Path.Combine(dir.Path, "vars", "CURRENT.VR3"));
        // Sorting the flattened lines makes the comparison ignore dictionary order.
        Assert.Equal(Flatten(handler), Flatten(reread));
        Assert.Equal("20", Value(reread, "(lung_model)", "resistance"));
    }

    /// <summary>
    /// One "module name type value unit" line per variable, sorted.
    /// </summary>
    internal static IEnumerable<string> Flatten(ConfigHandler h) =>
        h.Modules.SelectMany(m => m.Value.Variables.Select(v => $"{m.Key} {v.Key} {v.Value.Type} {v.Value.Value} {v.Value.Unit}")).Order();

    [Fact]
    public void DiffAgainstGivesTheVariablesThatDifferFromTheScenario()
    {
        using var dir = new TempDir().Enter();
        dir.Write("vars/scenarios/same.vr3", Vr3());
        dir.Write("vars/scenarios/s.vr3", Vr3(compliance: "20", rate: "20"));
        var handler = new VR3ConfigHandler();
        handler.MakeFromFile(dir.Write("a.vr3", Vr3()));

        // s.vr3 differs in compliance (20 vs 30) and rate (20 vs 12). The diff keeps this
        // handler's values and its own variable instances.
        var diff = handler.DiffAgainst("s.vr3");

        Assert.Equal(new[] { "(lung_model) compliance 30", "(spont_breath) breathing_rate 12" },
            diff.Modules.SelectMany(m => m.Value.Variables.Select(v => $"{m.Key} {v.Key} {v.Value.Value}")).Order());
        Assert.Same(handler.Modules["(lung_model)"].Variables["compliance"], diff.Modules["(lung_model)"].Variables["compliance"]);
        // An identical scenario yields no modules at all, not modules with empty variable lists.
        Assert.Empty(handler.DiffAgainst("same.vr3").Modules);
    }

    [Fact]
    public void DiffPartAgainstComparesOnlyTheListedModulesThisHandlerHas()
    {
        using var dir = new TempDir().Enter();
        dir.Write("vars/scenarios/s.vr3", Vr3(compliance: "20", rate: "20"));
        var full = new VR3ConfigHandler();
        full.MakeFromFile(dir.Write("a.vr3", Vr3()));
        var lungOnly = new VR3ConfigHandler();
        // Reads only (lung_model) from the same file, leaving (spont_breath) out.
        lungOnly.MakePartFromFile(Path.Combine(dir.Path, "a.vr3"), new List<string> { "(lung_model)" });
        var both = new List<string> { "(lung_model)", "(spont_breath)" };

        Assert.Equal(new[] { "(lung_model)" }, full.DiffPartAgainst("s.vr3", new List<string> { "(lung_model)" }).Modules.Keys);
        Assert.Equal(new[] { "(lung_model)", "(spont_breath)" }, full.DiffPartAgainst("s.vr3", both).Modules.Keys.Order());
        var diff = lungOnly.DiffPartAgainst("s.vr3", both);
        // (spont_breath) is requested but lungOnly never loaded it, so it is skipped. Resistance
        // is 5 in both files, leaving only compliance.
        Assert.Equal(new[] { "(lung_model)" }, diff.Modules.Keys);
        Assert.Equal(new[] { "compliance" }, diff.Modules["(lung_model)"].Variables.Keys);
    }
}

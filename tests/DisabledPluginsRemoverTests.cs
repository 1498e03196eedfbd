/*
 * Runs the built DisabledPluginsRemover as its own dotnet process with HOME pointed at a temp
 * folder, then inspects the plugin configuration XML it leaves. With a DisabledPlugins element,
 * the ASL entries must go and the others stay, and EnabledPlugins must be untouched. Without one,
 * the file must keep both its text and its write time.
 */
using System.Diagnostics;
using System.Xml.Linq;

namespace Tests;

/// <summary>Runs the real DisabledPluginsRemover as a user would, with HOME at a temp folder.</summary>
public class DisabledPluginsRemoverTests
{
    const string ConfigPath = "Zalrevel Simulation/Other files/Profiles/LLEAPPluginConfiguration.xml";

    static void RunRemover(string home)
    {
        // Uses the host named in DOTNET_HOST_PATH when set, otherwise dotnet from the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "DisabledPluginsRemover.dll") },
            UseShellExecute = false,
        };
        // Only the child's HOME changes; the test process's environment is left as it is.
        start.Environment["HOME"] = home;
        using var process = Process.Start(start);
        // A 30 s limit makes a hung remover fail the test rather than block it.
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void RemovesTheAslEntriesAndKeepsTheOthers()
    {
        using var home = new TempDir();
        string file = home.Write(ConfigPath,
            "<PluginConfiguration><EnabledPlugins><Plugin>ASLConnectorPlugin</Plugin></EnabledPlugins><DisabledPlugins>" +
            "<Plugin>ASLConnectorPlugin</Plugin><Plugin>CPRFeedbackPlugin</Plugin><Plugin>Simulator.ASL5000</Plugin>" +
            "</DisabledPlugins></PluginConfiguration>");

        RunRemover(home.Path);

        var root = XDocument.Load(file).Root;
        // ASLConnectorPlugin and Simulator.ASL5000 both go, leaving only CPRFeedbackPlugin.
        Assert.Equal(new[] { "CPRFeedbackPlugin" }, root.Element("DisabledPlugins").Elements().Select(e => e.Value));
        Assert.Equal(new[] { "ASLConnectorPlugin" }, root.Element("EnabledPlugins").Elements().Select(e => e.Value));
    }

    [Fact]
    public void WithoutDisabledPluginsTheFileIsNotSaved()
    {
        using var home = new TempDir();
        string text = "<PluginConfiguration><EnabledPlugins><Plugin>ASLConnectorPlugin</Plugin></EnabledPlugins></PluginConfiguration>";
        string file = home.Write(ConfigPath, text);
        var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A fixed past write time exposes any rewrite, even one that writes the same text.
        File.SetLastWriteTimeUtc(file, written);

        RunRemover(home.Path);

        Assert.Equal(text, File.ReadAllText(file));
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));
    }
}

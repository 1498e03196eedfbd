// A plug-in's view of ASLConnector: connects with the PipeConnector library, drives the commands
// given as arguments (one command per argument) or, without arguments, one per line on stdin, and
// prints every message that comes back. Commands:
//   session announcement|getdevice|connect|simulate|pausesimulation|endsimulation|disconnect|updateFirmware
//   session updateConversion|updateManikinPresent|updateShowAllWaveforms <value>
//   session subscribeWaveformToggle|getWaveformToggle
//   parameter subscribe|unsubscribe <module> <variable>...      parameter set|beginset <module> <variable> <value>...
//   parameter endset                                             config read|diff <vr3 file>
//   raw|filtered|breathbybreath <channel>...  (naming a channel again unsubscribes it)
//   pneumothorax right|left      laerdal connect|subscribetype   send <header> <text>   wait <seconds>   close
using ASLFileHandler;
using ConfigHandler = PipeConnector.ClientDataHandler.ConfigHandler;
using PipeConnector;
using PipeConnector.ClientDataHandler;

var client = new PipeClient();
client.Start("PipeClientExample");
// Continuation lines of a multi-line message are indented by three spaces so they sit under the
// "<< " prefix; for example "a\nb" prints as "<< a" and then "   b".
client.NewDataEvent += (sender, e) => Console.WriteLine("<< " + e.Data.Replace("\n", "\n   "));
var main = new MainHandler(client);
var session = new SessionHandler(main);
var parameter = new ParameterHandler(main);
var config = new ConfigHandler(main);
var raw = new RawHandler(main);
var filtered = new FilteredHandler(main);
var breathByBreath = new BreathByBreathHandler(main);
var pneumothorax = new PneumoHandler(main);
var laerdal = new LaerdalHandler();
// The other handlers are given main when they are built, but the Laerdal handler is built without
// it and attached to main here.
main.AssignSpecificHandler(laerdal);
// Reading runs on its own thread so the loop below can keep sending commands while replies print.
// As a background thread it does not keep the process alive once the main code returns.
new Thread(client.ReadData) { IsBackground = true }.Start();

// Each argument is one whole command, so a command with several words must be quoted as a single
// argument. ReadLines is lazy, so each stdin line runs as soon as it is read.
IEnumerable<string> commands = args.Length > 0 ? args : ReadLines();
foreach (string command in commands)
{
    // RemoveEmptyEntries treats runs of spaces as one separator, and a blank line yields no words
    // and is skipped.
    string[] word = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0) continue;
    Console.WriteLine(">> " + command);
    // Nothing checks how many words follow, so a command given without its expected arguments
    // throws IndexOutOfRangeException on rest[n].
    string[] rest = word.Skip(1).ToArray();
    // A command word that matches no case is echoed and then ignored. The same holds for unknown
    // subcommands in the inner switches.
    switch (word[0])
    {
        case "session":
            switch (rest[0])
            {
                case "announcement": session.Announce(); break;
                case "getdevice": session.GetDevice(); break;
                case "connect": session.Connect(); break;
                case "simulate": session.Simulate(); break;
                case "pausesimulation": session.PauseSimulation(); break;
                case "endsimulation": session.EndSimulation(); break;
                case "disconnect": session.Disonnect(); break;
                case "updateFirmware": session.updateFirmware(); break;
                case "updateConversion": session.updateConversion(rest[1]); break;
                case "updateManikinPresent": session.updateManikinPresent(rest[1]); break;
                case "updateShowAllWaveforms": session.updateShowAllWaveforms(rest[1]); break;
                case "subscribeWaveformToggle": session.SubscribeWaveformType(); break;
                case "getWaveformToggle": session.GetWaveformOption(); break;
            }
            break;
        case "parameter":
            // After the subcommand and the module, the words alternate between name and value. For
            // example, "parameter set Lung Rate 12 Effort 8" gives names [Rate, Effort] and values
            // [12, 8]. Subscribe and unsubscribe instead pass every word after the module as
            // names.
            string[] names = rest.Skip(2).Where((_, i) => i % 2 == 0).ToArray();
            string[] values = rest.Skip(2).Where((_, i) => i % 2 == 1).ToArray();
            switch (rest[0])
            {
                case "subscribe": parameter.Subscribe(rest[1], rest.Skip(2).ToArray(), true); break;
                case "unsubscribe": parameter.Unsubscribe(rest[1], rest.Skip(2).ToArray(), true); break;
                case "set": parameter.Set(rest[1], names, values); break;
                case "beginset": parameter.BeginSet(rest[1], names, values); break;
                case "endset": parameter.EndSet(); break;
            }
            break;
        case "config":
            // Any subcommand other than "diff" is treated as a read, so "config read x" and
            // "config other x" behave alike.
            var modules = rest[0] == "diff" ? config.DiffAgainst(rest[1]) : config.GetConfigFile(rest[1], true);
            foreach (KeyValuePair<string, ModuleData> module in modules)
                Console.WriteLine("   " + module.Key + " " + string.Join(" ", module.Value.Variables.Select(v => v.Key + "=" + v.Value.Value)));
            break;
        case "raw": raw.Subscribe(rest); break;
        case "filtered": filtered.Subscribe(rest); break;
        case "breathbybreath": breathByBreath.Subscribe(rest); break;
        case "pneumothorax":
            // Any word other than "right" inflates the left side.
            if (rest[0] == "right") pneumothorax.InflateRight(); else pneumothorax.InflateLeft();
            break;
        case "laerdal":
            // Any word other than "connect" subscribes to the type.
            if (rest[0] == "connect") laerdal.InvokeConnection(); else laerdal.SubscribeType();
            break;
        // The first word becomes the header. The remaining words are rejoined with single spaces,
        // so extra spaces in the typed line are not kept.
        case "send": main.SendData(new SendAs(rest[0]), new DataEventArgs(string.Join(" ", rest.Skip(1)))); break;
        // InvariantCulture makes "1.5" mean 1.5 seconds, that is 1500 ms, whatever the system
        // locale.
        case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest[0], System.Globalization.CultureInfo.InvariantCulture))); break;
        // Returning from the top-level code ends the program, so any later commands are skipped.
        case "close": client.Close(); Thread.Sleep(500); return;
    }
}
// Reached when the arguments are used up or stdin reaches end of input.
client.Close();
Thread.Sleep(500);

static IEnumerable<string> ReadLines()
{
    string line;
    // Console.ReadLine returns null at end of input, which ends the sequence.
    while ((line = Console.ReadLine()) != null)
        yield return line;
}

/// <summary>Names the header a "send" command goes out under.</summary>
class SendAs(string header) : SpecificHandler
{
    /// <summary>
    /// Only the header carries content. Incoming data passed to GetData is dropped.
    /// </summary>
    public override string Header => header;
    public override void GetData(string Data) { }
}

/*
 * Tests of rules inside ASLConnector, reaching non-public members through reflection. They cover
 * how a native task call that fails releases its lock, the Laerdal handler's connect command with
 * an empty name, the effort kept across passive breathing rates, and how versions are compared.
 * NoPipe lets a command handler be built and fed commands with no connection behind it.
 */
using System.Reflection;
using ASLConnector;
using ASLConnector.CommandHandler;
using ClientMain = PipeConnector.ClientDataHandler.MainHandler;

namespace Tests;

/// <summary>Holds a mutex on a thread of its own until disposed, as another thread of the program would.</summary>
sealed class HeldMutex : IDisposable
{
    readonly ManualResetEventSlim held = new(), release = new();
    readonly Thread holder;

    public HeldMutex(Mutex mutex)
    {
        // The mutex is released on the same thread that took it, because a Mutex can only be
        // released by its owning thread. Waiting on release keeps that thread, and so the mutex,
        // held until Dispose.
        holder = new Thread(() => { mutex.WaitOne(); held.Set(); release.Wait(); mutex.ReleaseMutex(); }) { IsBackground = true };
        holder.Start();
        // The constructor returns only once the mutex is really owned, so the test that follows
        // sees it taken.
        held.Wait();
    }

    /// <summary>
    /// Join makes Dispose return only after ReleaseMutex has run, so the next test finds the mutex
    /// free.
    /// </summary>
    public void Dispose() { release.Set(); holder.Join(); }
}

/// <summary>A pipe with nothing behind it, for a command handler that is only given commands.</summary>
sealed class NoPipe : PipeConnector.Pipe
{
    /// <summary>
    /// Subscriptions are dropped, so no handler ever receives data through this pipe.
    /// </summary>
    public override event PipeConnector.NewDataEventHandler NewDataEvent { add { } remove { } }
    protected override void OnNewData(PipeConnector.NewDataEventArgs e) { }
    public override void Close() { }
    public override void Kill() { }
}

public class LungDLLRulesTests
{
    [Fact]
    public void AFailingNativeTaskFreesTheLockForTheNextCaller()
    {
        // The Lungdll stand-in has no LungDLLTask entry point, so the call throws inside and reports 0.
        Assert.Equal(0, LungDLL.WaitForTask(0, 1));
        // Starts at 1 rather than 0, so a thread that never assigned a result cannot pass for one
        // that got 0.
        ushort result = 1;
        var next = new Thread(() => result = LungDLL.WaitForTask(0, 1)) { IsBackground = true };
        next.Start();
        // The 5-second timeout turns a lock that was left held into a failed assertion instead of
        // a hung test run.
        Assert.True(next.Join(5000), "the next caller is still waiting for the lock");
        Assert.Equal(0, result);
    }
}

public class CommandHandlerRulesTests
{
    public CommandHandlerRulesTests() => AslStatics.Ensure();

    [Fact]
    public void LaerdalConnectWithoutAServerNameStillAsksTheBridge()
    {
        var type = typeof(MainHandler).Assembly.GetType("ASLConnector.CommandHandler.LaerdalHandler");
        var laerdal = (SpecificCommandHandler)Activator.CreateInstance(type, new ClientMain(new NoPipe()), 1);
        var console = Console.Out;
        var text = new StringWriter();
        var log = TextWriter.Synchronized(text);   // its lock is the writer itself
        // Locks the same object that the synchronized writer locks, so reading the text cannot
        // interleave with a write from the handler's thread.
        string Log() { lock (log) return text.ToString(); }
        Console.SetOut(log);
        try
        {
            laerdal.GetData("connect:");
            // The "Connecting to" line can come after GetData returns, so the log is polled every
            // 50 ms for up to 5 s. The finally block restores the console even if this throws.
            for (int waited = 0; !Log().Contains("Connecting to") && waited < 5000; waited += 50) Thread.Sleep(50);
        }
        finally { Console.SetOut(console); }
        Assert.Contains("invoked connection with Laerdal manikin server", Log());
        Assert.Contains("Connecting to", Log());
    }

    [Fact]
    public void ASecondPassiveRateKeepsTheEffortThatTheNormalRateRestores()
    {
        // Trace: Effort starts at 8. The first rate of 0 saves it in prevEffort. The second 0 must
        // not replace that saved 8 with whatever effort the first one left. Rate 12 then puts 8
        // back on the model.
        ASLParameterManager.VR3Handler.MakeFromFile();
        var model = ASLConnector.ASLConnector.localDevice.CurrentModel.SimplifiedLungModel;
        model.Effort = 8;
        var parameter = new ParameterHandler(new ClientMain(new NoPipe()), 1);
        try
        {
            foreach (string rate in new[] { "0", "0", "12" })
                parameter.GetData("set\t(spont_breath)\tbreathing_rate\t" + rate);
            Assert.Equal(8, parameter.prevEffort);
            Assert.Equal(8, model.Effort);
        }
        finally
        {
            // A delegate built for the same method and instance equals the one this handler
            // subscribed, so -= removes it. Otherwise the shared VR3Handler would keep calling
            // this handler in later tests.
            EventHandler Handler(string name) => typeof(ParameterHandler).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate<EventHandler>(parameter);
            ASLParameterManager.VR3Handler.BeginRead -= Handler("VR3Handler_BeginRead");
            ASLParameterManager.VR3Handler.EndRead -= Handler("VR3Handler_EndRead");
        }
    }
}

public class ConnectorVersionRulesTests
{
    [Fact]
    public void TheFirstDifferingPartDecidesWhetherTheDeviceVersionIsHigher()
    {
        // CheckIfDowngrade is private and static, so it is reached through reflection with a null
        // target.
        var check = typeof(ASLConnector.ASLConnector).GetMethod("CheckIfDowngrade", BindingFlags.NonPublic | BindingFlags.Static);
        bool Downgrade(string pc, string asl) => (bool)check.Invoke(null, new object[] { pc, asl });
        Assert.False(Downgrade("2.0.0", "1.5.0"));   // the PC is higher in the major part
        // 1.3.0 against 1.2.9: the second part already differs (3 > 2), so the 0 against 9 in the
        // third part is never looked at.
        Assert.False(Downgrade("1.3.0", "1.2.9"));
        Assert.True(Downgrade("1.2.0", "1.3.0"));
        Assert.True(Downgrade("1.2.3", "1.2.4"));
        // Equal versions are not a downgrade.
        Assert.False(Downgrade("1.2.3", "1.2.3"));
    }
}

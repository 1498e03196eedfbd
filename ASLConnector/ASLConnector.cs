/*
 * Finds a lung-simulator device, connects to it, streams its samples and hands them on, processed,
 * to DataHandler. Connect picks an address, opens the device and records the outcome in State.
 * RunSim connects if needed, starts the device through StartSim, then polls localDevice.GetBuffer
 * in a loop until EXIT_REQUEST is set. Each batch passes through tidal-volume correction and two
 * processing paths: a smoothed, downsampled display stream, and a reprocessing of the accumulated
 * raw buffer that is trimmed at the last volume maximum. PauseSim, ResumeSim, EndSim and
 * Disconnect coordinate with that loop only through the shared static flags and State, whose
 * setter raises StateChange on every assignment. The static buffers _bufferLivedata, lastWindow
 * and sampleOffset carry data across loop iterations, so smoothing windows and breath detection
 * can span batch boundaries.
 */
using System;
using System.Threading;
using IngMar.SDK.Devices;
using System.Diagnostics;
using System.Collections.Generic;
using Zeroconf;
using System.Net;
using System.Threading.Tasks;
using System.Linq;
using ASLConnector.Models;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using FileLogger = ASLFileHandler.Logger;

namespace ASLConnector
{

    /// <summary>
    /// Every member is static, so the whole process shares one device object, one state value and
    /// one set of sample buffers.
    /// </summary>
    public static class ASLConnector
    {
        /// <summary>
        /// Service names that EnumerateAllServicesFromAllHosts compares with an exact match.
        /// </summary>
        public const string BELLA_ISL = "_bella-service-isl._tcp.local.";
        public const string BELLA_MANIKIN = "_bella-service-manikin._tcp.local.";
        /// <summary>
        /// Unlike the two names above, this one is matched by suffix with EndsWith, so any service
        /// name ending in this string counts as a hit.
        /// </summary>
        public const string SIMMANSERVICE = "_simse._tcp.local.";

        /// <summary>
        /// Connect sets this to "Direct " plus the port name, "Integrated", or "Serial on " plus
        /// the address. It keeps "Unknown" until Connect has run at least once.
        /// </summary>
        public static string DeviceIdentifier { get; set; } = "Unknown";

        //BELLA CONFIG
        public static Device localDevice = new Device(null, "COM2");

        private static bool _ready = false;

        /// <summary>
        /// Held for the body of PauseSim, so two concurrent pause requests cannot both save and
        /// zero the effort values.
        /// </summary>
        static Mutex mutex = new Mutex();
        /// <summary>
        /// Backing field for State. StartSim writes it directly, which changes the state without
        /// raising StateChange.
        /// </summary>
        private static byte _state = (byte)StateEnum.UNCONNECTED;
        private static bool _remoteControlled = false;
        /// <summary>
        /// Starts as the adult-normal model from the static constructor. StartSim replaces it with
        /// the device's iModel each time a simulation starts.
        /// </summary>
        private static IngMar.Isl.LungModel pmodel;
        /// <summary>
        /// PauseSim fills these two with the spontaneous inspiratory and expiratory pressure
        /// parameters as strings, and ResumeSim parses them back. EndSim sets them to null and
        /// ResetValues sets them to empty.
        /// </summary>
        static string pausedEffort = null;
        static string pausedExpEffort = null;
        /// <summary>
        /// A value of -1 means no value is saved. ResumeSim restores Effort or ExpPressure only
        /// when the matching field is 0 or more, and then puts both fields back to -1.
        /// </summary>
        static double pausedEffortVal = -1.0;
        static double pausedEffortExpVal = -1.0;

        //EVENTS
        public static event EventHandler StateChange;
        /// <summary>
        /// Passes null as the sender. Handlers run synchronously on whichever thread assigned
        /// State.
        /// </summary>
        static void OnStateChange(EventArgs e)
        {
            if (StateChange != null)
            {
                StateChange(null, e);
            }
        }

        /// <summary>
        /// SmoothAndDownsample compares each smoothed AirwayPressure output point with this limit.
        /// Exceeding it only writes a console warning; the point is still kept.
        /// </summary>
        static double STOP_OVERPRESSURE = 60;

        /// <summary>
        /// True as soon as the device status is anything other than NOTCONNECTED, including error
        /// or ended statuses.
        /// </summary>
        public static bool Ready
        {
            get
            {
                return localDevice.Status != Device.DeviceStates.NOTCONNECTED;
            }
        }
        /// <summary>
        /// Every assignment through this property fires StateChange, even when the value is
        /// unchanged. That is why RunSim's back-to-back SIMULATIONSTARTED and SIMULATING
        /// assignments give listeners two events.
        /// </summary>
        public static byte State
        {
            get
            {
                return _state;
            }
            internal set
            {
                _state = value;
                OnStateChange(EventArgs.Empty);
            }
        }
        public static bool RemoteControlled
        {
            get
            {
                return _remoteControlled;
            }
            set
            {
                _remoteControlled = value;
            }
        }
        /// <summary>
        /// The static constructor replaces the default of 4 with the integer in RATE.CFG. StartSim
        /// writes it into localDevice.DataRate before each start.
        /// </summary>
        static int RATE_DIVIDER = 4; //ROUGH DESIGNATIONS: 2 = 100 Hz, 3 = 50 Hz, 4 = 25 Hz, 6 = 15 Hz
        /// <summary>
        /// The condition that ends RunSim's loop. EndSim sets it, and so do the loop's own
        /// critical-error exits. RunSim clears it just before entering the loop. While it is set,
        /// EndSim returns false straight away.
        /// </summary>
        static bool EXIT_REQUEST = false;
        /// <summary>
        /// EndSim waits at most 1000 ms for this. If it cannot get it, EndSim returns false without
        /// stopping anything.
        /// </summary>
        static Mutex endSimMutex = new Mutex(false);
        /// <summary>
        /// Counts consecutive polls that return no samples. Any non-empty batch resets it to 0.
        /// Reaching 100, or 500 in a run that began after a disconnect error, ends the run.
        /// </summary>
        static int noDataCount = 0;
        /// <summary>
        /// Set by Disconnect(true) when the loop gives up on the device. While set, StartSim stops
        /// and restarts the device and RunSim takes the alternate reconnect path. Disconnect(false)
        /// clears it, as do EndSim when the device reports an ended status and the seventh poll of
        /// the next run.
        /// </summary>
        static bool DISCONNECT_ERROR = false;
        /// <summary>
        /// When true, an exception from GetBuffer or a long run of empty polls ends the loop
        /// through Disconnect(true), but only while DISCONNECT_ERROR is clear.
        /// </summary>
        static bool DEBUG_ALT_DISCONNECT_LOGIC = true;
        /// <summary>
        /// False keeps Connect from falling back to zeroconf discovery and keeps RunSim from
        /// resolving the device by host name. Only configured addresses are used.
        /// </summary>
        static bool ALLOW_MANIKIN_LOOKUP = false;
        static readonly SemaphoreSlim _aslDataLock = new SemaphoreSlim(1, 1);
        internal static string beginSet = string.Empty;
        /// <summary>
        /// When non-null, Connect uses this address in place of the bridge client's
        /// ManikinIPAddress.
        /// </summary>
        public static IPAddress ManikinIPAddress { get; set; } = null;
        //Added for FU logic 5/31/23
        internal static int endSetCounter = 0;
        internal static int prevCommandCount = 0;
        //Added for firmware updates 6/1/23
        internal static string firstCommand = string.Empty;
        internal static string secondCommand = string.Empty;
        /// <summary>
        /// Milliseconds counted in steps of 20, one per non-skipped loop iteration while
        /// firstCommand is "r_left_in". At 300, that is after 15 iterations, RunSim calls
        /// UpdateLungModel and clears both values.
        /// </summary>
        internal static int commandInterval = 0;

        /// <summary>
        /// Runs once, before any static member is first used. It reapplies the field defaults, may
        /// override the rate from RATE.CFG, subscribes to lung-model changes and seeds lastWindow.
        /// </summary>
        static ASLConnector()
        {
            pmodel = IngMar.Isl.LungModel.AdultNormal();
            pausedEffortVal = -1.0;
            pausedEffortExpVal = -1.0;
            EXIT_REQUEST             = false;
            endSimMutex              = new Mutex(false);
            noDataCount              = 0;
            DISCONNECT_ERROR         = false;

            // The whole file text goes through int.TryParse. A file holding "3" sets the divider
            // to 3. Anything TryParse rejects leaves the default of 4, and no log line is written.
            if (File.Exists("RATE.CFG"))
            {
                var rateFileString   = File.ReadAllText("RATE.CFG");
                int tempRate         = RATE_DIVIDER;
                if (int.TryParse(rateFileString, out tempRate))
                {
                    RATE_DIVIDER     = tempRate;

                    MainHandler.ASLLogger.Log("DEVICE", $"Overriding rate @ {tempRate}");

                }

            }

            // The handler only writes a log line. It does not change pmodel or any other state
            // here.
            localDevice.OnLungModelChanged += LocalDevice_OnLungModelChanged;

            // Fills lastWindow with 20 empty samples, twice HalfWin. The first SmoothAndDownsample
            // call then has HalfWin samples in front of its first real sample to centre a window
            // on; those first outputs blend in zero values.
            for (int x = 0; x < 20; x++)
            {
                lastWindow.Data.Add(new ProcessedData());
            }

        }

        /// <summary>
        /// Log only; the new model object passed in is not read.
        /// </summary>
        static void LocalDevice_OnLungModelChanged(Device device, IngMar.SDK.Models.LungModel model)
        {
            MainHandler.ASLLogger.Log("Device Event", "Lung Model Changed");           

        }

        //Discovery and device details

        public static async Task<DeviceDetails> EnumerateAllServicesFromAllHosts()
        {
            // The result is returned even when nothing matches or an exception is thrown. After a
            // full search with no match, ServiceName is null, Port is 0, IPAddress is empty and
            // ConnectionType is null.
            DeviceDetails foundDetails = new DeviceDetails();

            try
            {
                // Browses every advertised domain and resolves all of them in one call. Each
                // response is one host together with its services.
                var domains = await ZeroconfResolver.BrowseDomainsAsync();

                var responses = await ZeroconfResolver.ResolveAsync(domains.Select(g => g.Key));

                string foundIp = "";
                bool foundService = false;
                // Hosts are checked in response order. The first host that offers a matching
                // service and has a non-empty address ends the search. Each host before it has its
                // address and flags cleared, so a losing host's address is never returned.
                foreach (var resp in responses)
                {
                    //Sometimes the IP will just be loopback - this is an artifact of connecting to a simulator control application, which runs on multiple NICs
                    //Therefore, if this is the case we enumerate the additional IP(s) and look for a 192.X.X.X IP in the list - this is a best effort approach at filtering out that application
                    foundDetails.IPAddress = resp.IPAddress;
                    foreach (var resIP in resp.IPAddresses)
                    {
                        // Prefers an address beginning with "192" over the host's primary one.
                        // foundIp keeps it for the host that offers the service and overrides the
                        // final result.
                        if (resIP.StartsWith("192"))
                        {
                            foundDetails.IPAddress = resIP;
                            foundIp = resIP;
                            break;
                        }
                    }

                    // This break leaves only the services loop. The decision to stop searching
                    // hosts is made below.
                    foreach (var svc in resp.Services)
                    {
                        if (svc.Value.Name == BELLA_ISL || svc.Value.Name == BELLA_MANIKIN || svc.Value.Name.EndsWith(SIMMANSERVICE))
                        {
                            MainHandler.ASLLogger.Log("SDKConnect", "Manikin located at " + foundDetails.IPAddress);
                            foundDetails.ServiceName = svc.Value.ServiceName;
                            foundDetails.Port = svc.Value.Port;
                            foundService = true;
                            break;
                        }
                    }

                    // The device counts as a serial connection when its address equals the SDK's
                    // PeripheralHelper.ServerIP. Any other address counts as TCP.
                    if (foundService && !string.IsNullOrEmpty(foundDetails.IPAddress))
                    {
                        if (foundDetails.IPAddress == IngMar.SDK.FunctionClasses.Helpers_and_Utils.PeripheralHelper.ServerIP)
                        {
                            foundDetails.ConnectionType = "Serial";
                        }
                        else
                        {
                            foundDetails.ConnectionType = "Tcp";
                        }
                        break;
                    }
                    else
                    {
                        // Clears everything taken from a host without a usable service, so the
                        // next host starts clean and a last non-matching host leaves an empty
                        // IPAddress.
                        foundDetails.IPAddress = "";
                        foundIp = "";
                        foundService = false;
                        continue;
                    }
                }

                // foundIp can only be non-empty for the winning host, because losing hosts reset
                // it. This step just reapplies that host's 192-prefixed address over IPAddress.
                if(!string.IsNullOrEmpty(foundIp))
                {
                    foundDetails.IPAddress = foundIp;
                }


                Console.WriteLine($"Discovered Service Details: Service Name: {foundDetails.ServiceName} IPAddress: {foundDetails.IPAddress} Port: {foundDetails.Port} Type: {foundDetails.ConnectionType}  ");

            }
            catch (Exception ex)
            {
                // Discovery errors are written to the console and swallowed. The caller gets
                // whatever fields were filled before the failure.
                Console.WriteLine("An exception occurred while discovering device details:\n\n" + ex.Message + "\n\n" + ex.StackTrace);
            }

            return foundDetails;
        }

        /// <summary>
        /// Result of discovery. ConnectionType is "Serial" or "Tcp" when a service was found and
        /// null otherwise.
        /// </summary>
        public class DeviceDetails
        {
            public string ServiceName { get; set; }
            public string IPAddress { get; set; }
            public int Port { get; set; }
            public string ConnectionType { get; set; }
        }


        //CONNECTION LOGIC

        public static async Task<bool> Connect()
        {
            // Picks a target in priority order: the EMULATE.ISL contents, then ManikinIPAddress,
            // then the bridge client's ManikinIPAddress, then zeroconf discovery if allowed. It
            // then opens the device and returns the SDK's result, with State set to CONNECTED or
            // UNCONNECTED to match. A null device is rebuilt from the bridge client's address
            // first.
            if (localDevice == null)
                localDevice = new Device(null, MainHandler.BridgeClient.ManikinIPAddress.ToString())  
                { DataRate = RATE_DIVIDER, DeviceType = Device.IslType.V2 };

            string ipOverride = null;
            bool deviceOverride = false;
            var currAddr = MainHandler.BridgeClient?.ManikinIPAddress;

            MainHandler.ASLLogger.Log("SDKConnect", "SDK CONNECT: Base IP address: " + (currAddr != null ? currAddr.ToString() : "NULL") + ".");

            // A file holding "COM5" makes the target COM5 and the identifier "Direct COM5". A file
            // holding a network address gives "Integrated". Either way the address sources below
            // are ignored.
            if (File.Exists("EMULATE.ISL"))
            {
                MainHandler.ASLLogger.Log("SDKConnect", "Emulate.isl file found, processing...");
                // Used when the file exists but is empty or only whitespace after Trim.
                ipOverride = "COM2"; //LEGACY
                string manikinFileString = File.ReadAllText("EMULATE.ISL").Trim();
                if (!string.IsNullOrEmpty(manikinFileString))
                {
                    ipOverride = manikinFileString;
                }
                
                // ToUpper makes the port prefix check case-insensitive, so "com3" also counts as a
                // direct port.
                if(ipOverride.ToUpper().StartsWith("COM"))
                {
                    DeviceIdentifier = "Direct " + ipOverride;
                }
                else
                {
                    DeviceIdentifier = "Integrated";
                }

                MainHandler.ASLLogger.Log("SDKConnect", "Override succeeded. Using " + ipOverride + ".");
                deviceOverride = true;
            }
            if (!deviceOverride)
            {
                if (ManikinIPAddress != null)
                {
                    MainHandler.ASLLogger.Log("SDKConnect", $"SDK CONNECT: Found more recent Manikin Address at {ManikinIPAddress}.");

                    currAddr = ManikinIPAddress;
                }
                try
                {
                    if (currAddr != null)
                    {
                        // A loopback address is still stored in ipOverride, but the connection
                        // step below skips it unless it came from EMULATE.ISL.
                        if (currAddr.ToString() != "127.0.0.1")
                        {
                            ipOverride = currAddr.ToString();
                            DeviceIdentifier = "Integrated";
                        }
                        else
                        {
                            ipOverride = currAddr.ToString();
                            DeviceIdentifier = "Serial on " + (ipOverride ?? "NONE");
                            MainHandler.ASLLogger.Log("SDKConnect", "IP was localhost, preferring last device address.");
                        }
                    }
                }
                catch (Exception internalEx)
                {
                    MainHandler.ASLLogger.Log("SDKConnect", "Error during connection parsing: " + internalEx.Message);
                }

                // Discovery runs only when no address has been chosen at all and
                // ALLOW_MANIKIN_LOOKUP is on.
                if (string.IsNullOrWhiteSpace(ipOverride) && ALLOW_MANIKIN_LOOKUP)
                {
                    MainHandler.ASLLogger.Log("SDKConnect", "SDK CONNECT: Searching for ISL service.");
                    var defaultConfig = await ASLConnector.EnumerateAllServicesFromAllHosts();
                    if (defaultConfig != null && !string.IsNullOrEmpty(defaultConfig.IPAddress))
                    {
                        ipOverride = defaultConfig.IPAddress;
                    }
                }
            }


            MainHandler.ASLLogger.Log("SDKConnect", "SDK CONNECT: Attempting connection to " + (ipOverride ?? "Internal Device") + " - " + DeviceIdentifier);

            // Set before the attempt, so StateChange listeners see CONNECTING even if the attempt
            // fails at once.
            State = (byte)StateEnum.CONNECTING;
            bool ret = false;
            try
            {
                // A loopback address taken from the bridge or ManikinIPAddress is skipped, so ret
                // stays false and State becomes UNCONNECTED. The same address read from
                // EMULATE.ISL is still tried because deviceOverride is true.
                if (ipOverride == "127.0.0.1" && !deviceOverride)
                {
                    MainHandler.ASLLogger.Log("SDKConnect", "Skipping local connection.");
                }
                else
                {
                    // ipOverride can still be null here, when no source gave an address and lookup
                    // is off. It is passed to the SDK as is.
                    ret = localDevice.Connect(ipOverride);
                }
                if (ret)
                {
                    State = (byte)StateEnum.CONNECTED;
                    MainHandler.ASLLogger.Log("SDKConnect", "Connected to device.");
                }
                else
                {
                    State = (byte)StateEnum.UNCONNECTED;
                }
            }
            catch (Exception ex)
            {
                // Any SDK exception becomes a false result with State UNCONNECTED. Only the
                // message is logged.
                State = (byte)StateEnum.UNCONNECTED;
                MainHandler.ASLLogger.Log("CONNECT", "Failed with " + ex.Message);
            }

            return ret;
        }
        static Stopwatch watch = new Stopwatch();
        /// <summary>
        /// The wait between polls in RunSim is BASEDELAY + 40 = 120 ms after a batch whose
        /// processed output was empty, and 20 ms otherwise.
        /// </summary>
        readonly static int BASEDELAY = 80;


        public static bool updateFirmware()
        {
            return true;
        }

        /// <summary>
        /// Returns true at once if State is already SIMULATING. Otherwise it sets the data rate,
        /// records the device's model and returns the result of localDevice.Start.
        /// </summary>
        public static bool StartSim()
        {
            
            if (State == (byte)StateEnum.SIMULATING)
            {
                MainHandler.ASLLogger.Log("DEVICE", "Simulation is already running.");
                return true;
            }


            try
            {
                // The rate is not rewritten while DISCONNECT_ERROR is set.
                if (!DISCONNECT_ERROR)
                {
                    localDevice.DataRate = RATE_DIVIDER;
                }
            }
            catch (Exception)
            {

                MainHandler.ASLLogger.Log("DEVICE", "Error setting rate. Checking connection...");
                // Task.Wait(5000) reports only whether Connect finished within 5 s. StartSim
                // returns false only on that timeout; a Connect that finished in time lets startup
                // continue whether or not it connected.
                if (Connect().Wait(5000))
                {
                    if(!DISCONNECT_ERROR)
                    {
                        localDevice.DataRate = RATE_DIVIDER;
                    }
                }
                else
                {
                    return false;
                }
            }

            MainHandler.ASLLogger.Log("DEVICE", $"Starting sim on device @ {localDevice.DataRate} Hz");


            pmodel = localDevice.iModel;

            // Written to the field directly, so no StateChange event fires here. RunSim assigns
            // State through the property afterwards.
            _state = (byte)StateEnum.SIMULATING;

            // After a disconnect error the device may still be streaming, so it is stopped before
            // Start begins a fresh stream.
            if(DISCONNECT_ERROR)
            {
                localDevice.Stop();
            }

            return localDevice.Start();

        }

        static Mutex mainlock = new Mutex(false);
        static bool RUNNING = false;

        public static async Task<bool> RunSim()
        {

            // Makes sure a device exists and is connected, starts it, then polls and processes
            // batches until EXIT_REQUEST is set. Returns true early when the device is already
            // RUNNING and no disconnect error is pending. RUNNING stays true from before the loop
            // until the end, and EndSim waits on it.
            if (localDevice == null)
            {
                // Any exception while rebuilding, for example a null bridge client or address, is
                // swallowed. The null check below then ends the call with State UNCONNECTED.
                try
                {
                    MainHandler.ASLLogger.Log("ASLConnector RunSim", "Device seems to be null, rebuilding...");
                    localDevice = new Device(null, MainHandler.BridgeClient.ManikinIPAddress.ToString())
                    { DataRate = RATE_DIVIDER, DeviceType = Device.IslType.V2 };
                }
                catch
                {

                }

                if(localDevice == null)
                {
                    MainHandler.ASLLogger.Log("DEVICE", "Device was null.");
                    State = (byte)StateEnum.UNCONNECTED;
                    RUNNING = false;
                    return false;
                }
            }

            MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Current, Pre-run status: {localDevice.Status}");

            // Alternate reconnect path, used when the previous run ended through Disconnect(true)
            // while the device still reports RUNNING. It reconnects the SDK with a null target,
            // runs the full Connect, then pauses 100 ms.
            if (DISCONNECT_ERROR && localDevice.Status == Device.DeviceStates.RUNNING)
            {

                MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Alt Connection Logic Begin");

                try
                {
                    MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Alt Connection Logic looking for device - {localDevice.DetectDevice()}");
                    localDevice.Connect(null);
                }
                catch(Exception AltErr)
                {
                    MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Alt Connection Stop {AltErr}");
                }
                await Connect();
                Thread.Sleep(100);

            }
            else if(localDevice.Status == Device.DeviceStates.RUNNING)
            {
                // A device that is RUNNING without a pending disconnect error counts as an active
                // run. This call returns true and does not start a second loop.
                MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Another thread tried to run a simulation.");
                return true;
            }


            // Only a NOTCONNECTED device is connected here. A host-name DNS lookup is tried first
            // when lookups are allowed, the bridge has a name and no address. Otherwise the normal
            // Connect runs.
            if (localDevice.Status == Device.DeviceStates.NOTCONNECTED && !DISCONNECT_ERROR)
            {

                bool ipAddrSuccess = false;
                if (ALLOW_MANIKIN_LOOKUP && MainHandler.BridgeClient.ManikinIPAddress == null && !string.IsNullOrEmpty(MainHandler.BridgeClient.ManikinName))
                {
                    MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Address not set - checking against name {MainHandler.BridgeClient.ManikinName}");
                    var entry = Dns.GetHostByName(MainHandler.BridgeClient.ManikinName);
                    if (entry != null && entry.AddressList != null)
                    {
                        ipAddrSuccess = true;
                        var address = entry.AddressList.FirstOrDefault();
                        MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Got address {address}");
                        localDevice.Connect(address.ToString());
                    }
                }

                if(!ipAddrSuccess)
                {
                    await Connect();
                }
            }

            bool ret = false;
            bool runOnce = false;
            // Set before the try so that EndSim, which polls RUNNING, waits for this run even
            // during startup.
            RUNNING = true;

            // Reset once per run, so the "no data" line is logged at most once in each run.
            AlreadyNotifiedNoData = false;
            try
            {
                // Sets en-US formatting and parsing rules for this thread.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("EN-US");

                MainHandler.ASLLogger.Log("ASLConnector RunSim", "Ready to start simulation.");
                // StartSim runs when the device is not yet streaming or a disconnect error is
                // pending. A false result or an exception ends RunSim with State UNCONNECTED and
                // RUNNING false.
                if (DISCONNECT_ERROR || localDevice.Status != Device.DeviceStates.RUNNING)
                {
                    if(DISCONNECT_ERROR)
                    {
                        MainHandler.ASLLogger.Log("ASLConnector RunSim", "About to start sim.");
                    }

                    try
                    {
                        if (!ASLConnector.StartSim())
                        {
                            State = (byte)StateEnum.UNCONNECTED;
                            RUNNING = false;
                            return false;
                        }
                    }
                    catch
                    {
                        State = (byte)StateEnum.UNCONNECTED;
                        RUNNING = false;
                        return false;
                    }
                }

                // Cleared here so that an EndSim from an earlier run cannot end this one before it
                // starts.
                EXIT_REQUEST = false;

                State = (byte)StateEnum.SIMULATIONSTARTED;
                State = (byte)StateEnum.SIMULATING;
                int tick = 0;
                // Taken once at start. It keeps the longer 500-poll no-data limit for the whole
                // run even after DISCONNECT_ERROR is cleared partway through.
                var HAD_DISCONNECT_ERROR = DISCONNECT_ERROR;
                int dcRetry = 0;
                //Loop for sim
                while (!EXIT_REQUEST)
                {
                    if (++tick > 200)
                    {
                        tick = 0;
                    }

                    // While State is PAUSED, no data is read and none of the processing or waiting
                    // below runs.
                    if (State != (byte)StateEnum.PAUSED)
                    {
                        List<RawData> liveData = null;

                        try
                        {
                            liveData = localDevice.GetBuffer();
                            int tryagain = 0;
                            // INITIAL_RUN is true only until the end of the first poll of the
                            // process. That first poll retries up to 100 times, 100 ms apart, so
                            // it waits up to about 10 s for the first samples.
                            if(INITIAL_RUN)
                            {
                                while ((liveData == null || liveData.Count == 0) && tryagain++ < 100)
                                {
                                    Thread.Sleep(100);
                                    liveData = localDevice.GetBuffer();
                                }
                            }

                            INITIAL_RUN = false;
                        }
                        catch(Exception ex)
                        {
                            MainHandler.ASLLogger.Log("DATA DEBUG", "Unable to retrieve new data. " + ex.Message + "\n\n" + ex.StackTrace);
                            // On a read error, the run ends through Disconnect(true), which sets
                            // DISCONNECT_ERROR for the next RunSim. If DISCONNECT_ERROR is already
                            // set, the error is only logged and the iteration carries on with no
                            // data.
                            if(DEBUG_ALT_DISCONNECT_LOGIC && !DISCONNECT_ERROR)
                            {
                                State = (byte)StateEnum.PAUSED;
                                noDataCount = 0;
                                MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Critical error. {localDevice.Status}");
                                EXIT_REQUEST = true;
                                Disconnect(true);
                                break;
                            }
                        }

                        bool skip = false;

                        // In a run that began with DISCONNECT_ERROR set, the check sees dcRetry
                        // values 0 to 5 on the first six polls. On the seventh poll it sees 6 > 5
                        // and clears the flag, which re-arms the no-data and exception exits.
                        if (DISCONNECT_ERROR && dcRetry++ > 5)
                        {
                            DISCONNECT_ERROR = false;
                            dcRetry = 0;
                        }

                        if (liveData != null && liveData.Count > 0)
                        {
                            // New samples are added to the running buffer, which keeps growing
                            // until ShiftBuffer trims it at a volume maximum.
                            _bufferLivedata.AddRange(liveData);

                            // This must run before GetTidalVolume, which reads
                            // DataProcessor.MinimumVolIndices as indices into _bufferLivedata.
                            await DataProcessor.FastParseBreath(_bufferLivedata, _breathStartVolThreshold, _expStartVolumeThreshold, _endOfSim);

                            try
                            {
                                if (liveData != null && liveData.Count > 0)
                                {
                                    // Replaces each new sample's TidalVolume with its TotalVolume
                                    // minus the breath minimum that applies to it, using the
                                    // minima FastParseBreath just found.
                                    GetTidalVolume((ushort)liveData.Count, liveData);
                                    double lastBaseline = 0;
                                    // Second pass over the batch. newBaseline is the implied baseline
                                    // (TotalVolume - TidalVolume). If it jumps by more than 5 or
                                    // doubles against the previous sample's baseline, that sample
                                    // is recomputed against the previous baseline instead. lastBaseline
                                    // is then not updated, so a single spike cannot shift the
                                    // reference.
                                    for (int e = 0; e < liveData.Count; e++)
                                    {
                                        var tv = liveData[e].TotalVolume;
                                        var dataVt = liveData[e].TidalVolume;
                                        var newBaseline = tv - dataVt;

                                        // lastBaseline starts at 0, so the first sample, and any sample
                                        // while the baseline is still 0, is never corrected.
                                        if(lastBaseline > 0)
                                        {
                                            // Example: lastBaseline 10 and newBaseline 16 gives 16
                                            // > 15, so TidalVolume becomes max(tv − 10, 0).
                                            // lastBaseline 3 and newBaseline 7 passes the +5 test
                                            // (7 ≤ 8) but fails the doubling test (7 > 6), so it
                                            // is corrected too.
                                            if(newBaseline > lastBaseline + 5 || newBaseline > lastBaseline * 2)
                                            {
                                                liveData[e].TidalVolume = Math.Max(tv - lastBaseline, 0);
                                                continue;
                                            }
                                        }

                                        lastBaseline = newBaseline;
                                    }
                                }
                            }
                            catch(Exception Ex)
                            {
                                MainHandler.ASLLogger.Log("DATA DEBUG", "An error occurred in Vt Calc: " + Ex.Message);
                            }

                            // The corrected raw batch goes to DataHandler before any unit
                            // conversion or smoothing.
                            DataHandler.HandleRawBatch(liveData);

                            // Vars come from the first sample of the batch that carries them. A
                            // batch where none does gives an empty list: it has no SamplePeriod, so
                            // its breath indices stay empty and its processed data is not handed on.
                            var VarsForAnalysisList = liveData.FirstOrDefault(d => d.VarsForAnalysis?.Count > 0)?.VarsForAnalysis ?? new List<VarsForAnalysis>();
                            // Realtime path. The batch alone is converted from mL to L and
                            // processed under Settings.Conditions to feed the display stream.
                            var processedData = await CreateProcessedData.ProcessDataRealtime(
                                await CreateProcessedData.ConvertmLtoL(liveData),
                                VarsForAnalysisList, Settings.Conditions);

                            var ValidBreathIndices = new ASLBreathIndices();
                            // Breath detection uses the SamplePeriod of the last Vars entry.
                            if (VarsForAnalysisList.Count > 0)
                                ValidBreathIndices = await DataProcessor.GetBreathIndices(processedData.Data, 2, 2, -0.1, false,
                                    VarsForAnalysisList[VarsForAnalysisList.Count() - 1].SamplePeriod);


                            // Uses and updates lastWindow and sampleOffset, so consecutive batches
                            // smooth as one continuous signal.
                            var displayData = await SmoothAndDownsample(processedData);

                            // The display stream is passed with the last argument true. A batch
                            // that yields no output points, because it is too short to reach the
                            // next downsample position, sets skip and lengthens the wait.
                            if (displayData != null && VarsForAnalysisList != null && VarsForAnalysisList.Count > 0)
                            {
                                if (displayData.Data.Count > 0)
                                {
                                    await DataHandler.HandleData(displayData, ValidBreathIndices, VarsForAnalysisList, null, true);
                                }
                                else
                                {
                                    skip = true;
                                }
                            }

                            // Second path. It reprocesses the whole accumulated buffer, not just
                            // this batch, so breaths that span several polls are seen whole. The
                            // result is passed with the last argument false.
                            var processedDataLiveData = await CreateProcessedData.ProcessData(await CreateProcessedData.ConvertmLtoL(_bufferLivedata),
                                VarsForAnalysisList);

                            var ValidBreathIndicesLiveData = new ASLBreathIndices();
                            if (VarsForAnalysisList.Count > 0)
                                ValidBreathIndicesLiveData = await DataProcessor.GetBreathIndices(processedDataLiveData.Data, 2, 2, -0.1, false,
                                    VarsForAnalysisList[VarsForAnalysisList.Count() - 1].SamplePeriod);

                            if (processedDataLiveData != null && VarsForAnalysisList != null && VarsForAnalysisList.Count > 0)
                            {
                                if (processedDataLiveData.Data.Count > 0)
                                {
                                    await DataHandler.HandleData(processedDataLiveData, ValidBreathIndicesLiveData, VarsForAnalysisList, null, false);

                                    // Drops the buffer up to the last detected volume maximum. The
                                    // next reprocessing then starts at that point and does not
                                    // report the same breaths again.
                                    if (ValidBreathIndicesLiveData.VolMax.Count >= 1)
                                    {
                                        ShiftBuffer(ValidBreathIndicesLiveData.VolMax.ElementAt(ValidBreathIndicesLiveData.VolMax.Count() - 1));
                                    }
                                }
                                else
                                {
                                    skip = true;
                                }
                            }

                            // Any non-empty batch resets the empty-poll count, so only an unbroken
                            // run of empty polls can end the simulation.
                            noDataCount = 0;
                        }
                        else
                        {
                            if(!AlreadyNotifiedNoData)
                            {
                                MainHandler.ASLLogger.Log("ASLConnector RunSim", "NO DATA RECEIVED - BUFFER EMPTY");
                                AlreadyNotifiedNoData = true;
                            }
                            noDataCount++;
                            if(!DISCONNECT_ERROR && DEBUG_ALT_DISCONNECT_LOGIC)
                            {
                                // Each empty poll waits 20 ms, so 100 polls take at least about 2
                                // s and 500 at least about 10 s.
                                if(noDataCount > (HAD_DISCONNECT_ERROR ? 500 : 100)) //Longer disconnect time if this sim has an associated disconnect problem
                                {
                                    State = (byte)StateEnum.PAUSED;
                                    noDataCount = 0;
                                    MainHandler.ASLLogger.Log("ASLConnector RunSim", $"Critical error. {localDevice.Status}");
                                    EXIT_REQUEST = true;
                                    Disconnect(true);
                                    break;
                                }
                            }
                        }

                        if (skip)
                        {
                            await Task.Delay(BASEDELAY + 40);
                        }
                        else
                        {
                            await Task.Delay(20);
                            //We have to assume if r_left_in is typed it's on the BH firmware
                            if (firstCommand == "r_left_in")
                            {
                                commandInterval += 20;
                            }
                            else
                            {
                                commandInterval = 0;
                            }
                            // 300 ms is 15 normal iterations of 20 ms. Skipped iterations add
                            // nothing. After one push the command is cleared, so the update
                            // happens once.
                            if(commandInterval >= 300)
                            {
                                localDevice.UpdateLungModel();
                                firstCommand = string.Empty;
                                commandInterval = 0;
                            }
                        }
                        liveData = null;
                    }
                }
            }
            catch (Exception ex)
            {
                MainHandler.ASLLogger.Log("DATA DEBUG", "An error occurred in RunSim: " + ex.Message);
                // Suppresses further "no data" logging until the next RunSim resets the flag.
                AlreadyNotifiedNoData = true;
            }
            // Only the raw buffer is cleared. lastWindow and sampleOffset keep their values into
            // the next run.
            _bufferLivedata.Clear();

            if (runOnce)
            {
                try
                {
                    MainHandler.ASLLogger.Log("ASLConnector", "Processing Reset.");
                    ResetValues();
                    MainHandler.ASLLogger.Log("ASLConnector", "Reset Complete");
                }
                catch (Exception resetEx)
                {
                    MainHandler.ASLLogger.Log("ASLConnector", "Reset Error: " + resetEx.Message);
                }
            }

            // Lets an EndSim waiting on RUNNING go ahead.
            RUNNING = false;

            MainHandler.ASLLogger.Log("ASL Connector", "Run Sim complete.");

            return ret;
        }

        /// <summary>
        /// Volume thresholds passed to FastParseBreath on every batch, together with _endOfSim.
        /// </summary>
        static readonly double _breathStartVolThreshold = 4;
        static readonly double _expStartVolumeThreshold = 4;
        static readonly bool _endOfSim = false;
        /// <summary>
        /// All raw samples since the last ShiftBuffer. MinimumVolIndices from FastParseBreath are
        /// indices into this list.
        /// </summary>
        static List<RawData> _bufferLivedata = new List<RawData>();
        /// <summary>
        /// Half-width of the smoothing window. Each output point weighs 2 × 10 + 1 = 21 inputs, one
        /// for each row of g.
        /// </summary>
        const int HalfWin = 10;
        static readonly short F = 21;
        private static bool AlreadyNotifiedNoData = false;

        /// <summary>
        /// Precondition: the minima and the new samples are in time order, because the minimum
        /// index only moves forward. With two or more minima, each sample uses the last minimum
        /// whose successor is later than the sample. With one minimum, every sample uses it. With
        /// none, TidalVolume is left as it was.
        /// </summary>
        private static void GetTidalVolume(ushort NewValues, List<RawData> dataIn)
        {
            if (DataProcessor.MinimumVolIndices.Count > 1)
            {
                var newMinimumVolIdx = 0;
                var newMinimumVol = 0.0;

                for (var i = 0; i < NewValues;)
                {
                    // Example: minima at times 1, 3 and 5 with volumes 2, 4 and 1. A sample at t =
                    // 4 with TotalVolume 10 moves past index 0 (4 is not < 3), stops at index 1 (4
                    // < 5) and gets 10 − 4 = 6. Samples before time 3 use the first minimum.
                    if (newMinimumVolIdx == DataProcessor.MinimumVolIndices.Count - 1 || dataIn[i].Time < _bufferLivedata[DataProcessor.MinimumVolIndices[newMinimumVolIdx + 1]].Time)
                    {
                        newMinimumVol = _bufferLivedata[DataProcessor.MinimumVolIndices[newMinimumVolIdx]].TotalVolume;
                        // A negative minimum is treated as 0, and a negative result is clamped to
                        // 0, so TidalVolume is never negative.
                        if (newMinimumVol < 0) newMinimumVol = 0;

                        dataIn[i].TidalVolume = dataIn[i].TotalVolume - newMinimumVol;
                        if (dataIn[i].TidalVolume < 0) dataIn[i].TidalVolume = 0;
                        i++;
                    }
                    else
                    {
                        newMinimumVolIdx++;
                    }
                }
            }
            else if (DataProcessor.MinimumVolIndices.Count > 0)
            {
                var minimumVolume = 0.0;
                minimumVolume = _bufferLivedata[DataProcessor.MinimumVolIndices[0]].TotalVolume;
                if (minimumVolume < 0) minimumVolume = 0;

                for (var i = 0; i < (NewValues); i++)
                {
                    dataIn[i].TidalVolume = dataIn[i].TotalVolume - minimumVolume;
                    if (dataIn[i].TidalVolume < 0)
                        dataIn[i].TidalVolume = 0;
                }
            }
        }

        /// <summary>
        /// Keeps the samples from volMaxIndex to the end. With 500 samples and index 320, 180
        /// remain and the new first sample is the old 320th. An index past Count makes the array
        /// size negative; the exception is caught and logged, and the buffer is left unchanged.
        /// </summary>
        private static void ShiftBuffer(int volMaxIndex)
        {
            try
            {
                var shifted = new RawData[_bufferLivedata.Count() - volMaxIndex];
                Array.Copy(_bufferLivedata.ToArray(), volMaxIndex, shifted, 0, shifted.Length);
                _bufferLivedata = shifted.ToList();
            }
            catch
            {
                MainHandler.ASLLogger.Log("DataHandler", "Error shifting buffer! buffer length: " + _bufferLivedata.Count().ToString() + " volMaxIndex: " + volMaxIndex.ToString());
            }
        }

        static bool INITIAL_RUN = true;
        /// <summary>
        /// Always 20 samples: the last 20 inputs of the previous SmoothAndDownsample call, put in
        /// front of the next call's data.
        /// </summary>
        static ASLProcessedData lastWindow = new ASLProcessedData();
        /// <summary>
        /// Where the next output point falls relative to the next call's data. It keeps output
        /// points exactly downsampleFactor apart across batch boundaries.
        /// </summary>
        static int sampleOffset = 0;
        /// <summary>
        /// One smoothed output point per 16 input samples.
        /// </summary>
        static int downsampleFactor = 16;
        /// <summary>
        /// One row for each window offset from −10 to +10. SmoothAndDownsample multiplies each
        /// input by the first-column value of its row.
        /// </summary>
        static readonly double[,] g = new double[,] {
            {0.04472049689441,     0.0231350774829035   },
            {-0.0248447204968943,  0.0027605244996549   },
            {-0.0500163452108531, -0.0119105405146595   },
            {-0.0431513566525007, -0.0215118384454769   },
            {-0.0151529719439263, -0.0266770901782344   },
            {0.0245293540757264,  -0.0280400165983690   },
            {0.0678999288502586,  -0.0262343385913180   },
            {0.108416822106417,   -0.0218937770425185   },
            {0.140991865853893,   -0.0156520528374075   },
            {0.161990654385324,   -0.00814288686142234  },
            {0.169232544276292,   -1.79514311827509e-18 },
            {0.161990654385324,    0.00814288686142234  },
            {0.140991865853893,    0.0156520528374075   },
            {0.108416822106417,    0.0218937770425185   },
            {0.0678999288502586,   0.0262343385913180   },
            {0.0245293540757264,   0.0280400165983690   },
            {-0.0151529719439263,  0.0266770901782344   },
            {-0.0431513566525008,  0.0215118384454769   },
            {-0.0500163452108532,  0.0119105405146595   },
            {-0.0248447204968944, -0.00276052449965492  },
            {0.04472049689441,    -0.0231350774829036   }
        };

        /// <summary>
        /// Changes dataIn by putting the 20 saved samples in front of it, then saves the new last
        /// 20. Each output is a weighted 21-sample sum centred on every 16th input, with Time and
        /// BreathFileNumber taken from the centre sample. Output TotalVolume is built from the two
        /// chamber volumes, not from the input TotalVolume. On an exception, the points produced so
        /// far are returned.
        /// </summary>
        static async Task<ASLProcessedData> SmoothAndDownsample(ASLProcessedData dataIn)
        {
            var dataOut = new ASLProcessedData();
            try
            {
                dataIn.Data.InsertRange(0, lastWindow.Data);

                await WriteLastWindow(dataIn);

                // The first centre is HalfWin in, shifted by the offset carried from the last
                // call, so every window has 10 samples on each side.
                int n = HalfWin + sampleOffset;
                for (; n < dataIn.Data.Count - HalfWin; n += downsampleFactor)
                {

                    var dataOutPoint = new ProcessedData();
                    int i = 0;
                    for (int m = n - HalfWin; m < n + HalfWin + 1; m++)
                    {
                        dataOutPoint.AirwayPressure += g[i, 0] * dataIn.Data[m].AirwayPressure;
                        dataOutPoint.MusclePressure += g[i, 0] * dataIn.Data[m].MusclePressure;
                        dataOutPoint.Chamber1Pressure += g[i, 0] * dataIn.Data[m].Chamber1Pressure;
                        dataOutPoint.Chamber2Pressure += g[i, 0] * dataIn.Data[m].Chamber2Pressure;
                        dataOutPoint.TidalVolume += g[i, 0] * dataIn.Data[m].TidalVolume;
                        dataOutPoint.Chamber1Volume += g[i, 0] * dataIn.Data[m].Chamber1Volume;
                        dataOutPoint.Chamber2Volume += g[i, 0] * dataIn.Data[m].Chamber2Volume;
                        dataOutPoint.TotalVolume += g[i, 0] * (dataIn.Data[m].Chamber1Volume + dataIn.Data[m].Chamber2Volume);
                        dataOutPoint.TotalFlow += g[i, 0] * dataIn.Data[m].TotalFlow;
                        dataOutPoint.Chamber1Flow += g[i, 0] * dataIn.Data[m].Chamber1Flow;
                        dataOutPoint.Chamber2Flow += g[i, 0] * dataIn.Data[m].Chamber2Flow;
                        dataOutPoint.VentVolume += g[i, 0] * dataIn.Data[m].VentVolume;
                        dataOutPoint.VentFlow += g[i, 0] * dataIn.Data[m].VentFlow;
                        dataOutPoint.VentPressure += g[i, 0] * dataIn.Data[m].VentPressure;
                        i++;
                    }

                    dataOutPoint.Time = dataIn.Data[n].Time;
                    dataOutPoint.BreathFileNumber = dataIn.Data[n].BreathFileNumber;

                    if(dataOutPoint.AirwayPressure > STOP_OVERPRESSURE)
                    {
                        Console.WriteLine($"OVERPRESSURE WARNING {dataOutPoint.AirwayPressure} >= {STOP_OVERPRESSURE}");
                    }


                    dataOut.Data.Add(dataOutPoint);
                }
                // Example: 20 carried samples plus 30 new gives 50, and with offset 0 the centres
                // are 10 and 26. n stops at 42 because 42 ≥ 40, so the offset becomes 42 − 50 + 10
                // = 2. The next call's first centre is 12, the same sample as the old 42, because
                // the carried 20 were old 30–49.
                sampleOffset = n - dataIn.Data.Count + HalfWin;
                return await Task.FromResult(dataOut);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error smoothing and downsampling: " + ex.ToString());
                return await Task.FromResult(dataOut);
            }
        }

        /// <summary>
        /// Copies the last 20 samples of newData into the fixed 20 slots of lastWindow. With fewer
        /// than 20, they fill the last slots and the earlier slots keep their old contents.
        /// Exceptions are swallowed.
        /// </summary>
        private static async Task WriteLastWindow(ASLProcessedData newData)
        {
            try
            {
                // SmoothAndDownsample has already added 20 samples before calling this, so calls
                // from there always reach the else branch.
                if (newData.Data.Count - 20 < 0)
                {
                    var indLW = 20 - newData.Data.Count;
                    for (var j = 0; j < newData.Data.Count; j++)
                    {
                        for (int i = 0; i < newData.Data.Count; i++)
                        {
                            lastWindow.Data[indLW] = newData.Data[j];
                        }

                        indLW++;
                    }
                }
                else
                {
                    ushort j = 0;
                    for (var i = newData.Data.Count - 20; i < newData.Data.Count; i++)
                    {
                        for (int k = 0; k < newData.Data.Count; k++)
                        {
                            lastWindow.Data[j] = newData.Data[i];
                        }
                        j++;
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        

        /// <summary>
        /// Spins while State is INITIALIZESIMULATION. Then, holding mutex, and only from
        /// SIMULATING, it saves and zeroes the spontaneous effort parameters and the simplified
        /// lung model's Effort and ExpPressure, and switches to PAUSED. Returns false when not
        /// simulating or on an exception. The mutex is released in either case.
        /// </summary>
        public static bool PauseSim()
        {
            while (State == (byte)StateEnum.INITIALIZESIMULATION)
            {
                // hold
            }

            bool ret = false;
            mutex.WaitOne();
            try
            {
                if (State == (byte)StateEnum.SIMULATING)
                {

                    // The string values are saved so that ResumeSim can parse them back after
                    // setting the parameters to 0.
                    pausedEffort = ASLParameterManager.GetString("(spont_breath)", "spont_insp_pressure");
                    pausedExpEffort = ASLParameterManager.GetString("(spont_breath)", "spont_exp_pressure");
                    ASLParameterManager.Set("(spont_breath)", "spont_insp_pressure", 0);
                    ASLParameterManager.Set("(spont_breath)", "spont_exp_pressure", 0);

                    var simModel = localDevice.CurrentModel;
                    // The model values are zeroed and pushed to the device only when the device
                    // exposes a SimplifiedLungModel. Otherwise the saved values stay −1 and
                    // ResumeSim will not restore them.
                    if (simModel != null)
                    {
                        if (simModel.SimplifiedLungModel != null)
                        {
                            pausedEffortVal = simModel.SimplifiedLungModel.Effort;
                            pausedEffortExpVal = simModel.SimplifiedLungModel.ExpPressure;
                            simModel.SimplifiedLungModel.Effort = 0;
                            simModel.SimplifiedLungModel.ExpPressure = 0;
                            localDevice.UpdateLungModel();
                        }
                    }
                    // The Set calls are followed by EndSet and then UpdateVR3, the same order
                    // ResumeSim uses.
                    ASLParameterManager.EndSet();
                    ASLParameterManager.UpdateVR3();
                    // Setting PAUSED last means RunSim stops processing batches only after the
                    // effort has been zeroed.
                    State = (byte)StateEnum.PAUSED;

                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                MainHandler.ASLLogger.Log("PAUSESIM", "Error pausing - " + ex.Message);
            }
            mutex.ReleaseMutex();

            return ret;
        }

        /// <summary>
        /// Only from PAUSED. It parses the saved effort strings back into the parameters, restores
        /// whichever model values were saved, and sets SIMULATING. If EndSim has set the strings to
        /// null, double.Parse throws; the method logs it, returns false and State stays PAUSED.
        /// </summary>
        public static bool ResumeSim()
        {
            try
            {
                if (State == (byte)StateEnum.PAUSED)
                {
                    ASLParameterManager.Set("(spont_breath)", "spont_insp_pressure", double.Parse(pausedEffort));
                    ASLParameterManager.Set("(spont_breath)", "spont_exp_pressure", double.Parse(pausedExpEffort));
                    ASLParameterManager.EndSet();
                    ASLParameterManager.UpdateVR3();

                    var st = localDevice.Status;
                    var simModel = localDevice.CurrentModel;
                    if (simModel != null)
                    {
                        if (simModel.SimplifiedLungModel != null)
                        {
                            bool updateModel = false;
                            // The −1 sentinel keeps a value that was never saved from overwriting
                            // the model. Both fields are put back to −1 so that a second resume
                            // does not apply them again.
                            if (pausedEffortVal >= 0)
                            {
                                simModel.SimplifiedLungModel.Effort = pausedEffortVal;
                                updateModel = true;
                            }
                            if (pausedEffortExpVal >= 0)
                            {
                                simModel.SimplifiedLungModel.ExpPressure = pausedEffortExpVal;
                                updateModel = true;
                            }
                            pausedEffortVal = -1;
                            pausedEffortExpVal = -1;
                            if (updateModel)
                            {
                                localDevice.UpdateLungModel();
                            }
                        }
                    }

                    State = (byte)StateEnum.SIMULATING;

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MainHandler.ASLLogger.Log("RESUME", "Error resuming - " + ex.Message);
                return false;

            }
        }

        /// <summary>
        /// Puts the pause data back to its empty state: empty strings and the −1 sentinels.
        /// </summary>
        static void ResetValues()
        {
            pausedEffort = "";
            pausedExpEffort = "";
            pausedEffortVal = -1;
            pausedEffortExpVal = -1;

            MainHandler.ASLLogger.Log("GLOBAL", "RESET CALLED");
        }
        /// <summary>
        /// Stops a run in stages: it pauses processing, waits 1 s, sets EXIT_REQUEST and stops the
        /// device, waits up to 600 ms for RunSim to clear RUNNING, then maps the device status onto
        /// State. Returns false if a stop is already requested or endSimMutex is busy for 1 s, and
        /// true otherwise unless an exception occurs.
        /// </summary>
        public static bool EndSim()
        {
            bool ret = false;

            if (EXIT_REQUEST)
            {
                return false;
            }

            if (!endSimMutex.WaitOne(1000))
            {
                return false;
            }

            try
            {
                if (State == (byte)StateEnum.INITIALIZESIMULATION)
                {
                    while (State == (byte)StateEnum.INITIALIZESIMULATION)
                    {
                        // hold
                    }
                }
                // Clearing the saved strings means a later ResumeSim cannot restore effort from
                // this run. PAUSED also stops RunSim processing batches during the 1 s wait.
                if (State == (byte)StateEnum.SIMULATING)
                {
                    var breathEffort = ASLParameterManager.GetString("(spont_breath)", "spont_insp_pressure");
                    pausedEffort = null;
                    pausedExpEffort = null;
                    State = (byte)StateEnum.PAUSED;
                }
                Thread.Sleep(1000);
                // Depends on the order of StateEnum. CONNECTED and every later value qualify,
                // while UNCONNECTED and CONNECTING skip the device stop.
                if (State >= (byte)StateEnum.CONNECTED)
                {
                    State = (byte)StateEnum.STOPSIMULATION;
                    MainHandler.ASLLogger.Log("ASLConnector", "Stopping the simulation.");

                    EXIT_REQUEST = true;

                    localDevice.Stop();
                    Thread.Sleep(100);

                }

                int ticks = 0;
                // Breaks on the 21st check, after 20 sleeps of 30 ms, about 600 ms. EndSim then
                // goes on even if RunSim has not finished.
                while (RUNNING)
                {
                    ticks++;
                    if(ticks > 20)
                    {
                        break;
                    }
                    Thread.Sleep(30);
                }

                // Any device status not listed leaves State as set above, for example
                // STOPSIMULATION.
                switch (localDevice.Status)
                {
                    case Device.DeviceStates.SIMULATIONENDED:
                    case Device.DeviceStates.DATAREADY:
                    case Device.DeviceStates.TIMEDOUT:
                        State = (byte)StateEnum.CONNECTED;
                        DISCONNECT_ERROR = false;
                        break;
                    case Device.DeviceStates.NOTCONNECTED:
                    case Device.DeviceStates.DISCONNECTED:
                        State = (byte)StateEnum.UNCONNECTED;
                        break;
                }

                ret = true;
            }
            catch (Exception ex)
            {

            }
            // Released after the catch, so it is freed whether or not the body threw.
            endSimMutex.ReleaseMutex();

            return ret;
        }

        /// <summary>
        /// With noDisconnect true the device is left alone: only DISCONNECT_ERROR and UNCONNECTED
        /// are set, the path RunSim takes after lost data. Otherwise it stops a running device,
        /// ignoring stop errors, and disconnects. It returns true only when the SDK disconnect
        /// succeeds; on failure, or with a null device, State stays DISCONNECTING.
        /// </summary>
        public static bool Disconnect(bool noDisconnect = false)
        {
            State = (byte)StateEnum.DISCONNECTING;

            if(noDisconnect)
            {
                DISCONNECT_ERROR = true;
                State = (byte)StateEnum.UNCONNECTED;
                return true;
            }

            DISCONNECT_ERROR = false;

            if (localDevice != null)
            {
                try
                {
                    if (localDevice.Status == Device.DeviceStates.RUNNING)
                    {
                        localDevice.Stop();
                    }
                }
                catch (Exception)
                {
                    
                }                

                if (localDevice.Disconnect())
                {
                    State = (byte)StateEnum.UNCONNECTED;
                    return true;
                }
            }

            return false;
        }

       
        /// <summary>
        /// Reads all of log.txt and returns four strings: the PC revision line, the embedded
        /// version number, its time and its date. Each entry that fails to match gets a "Unable to
        /// get" message. A missing file returns a one-element array holding an empty string.
        /// </summary>
        private static string[] GetVersionInfo()
        {
            string[] versionInfo = new string[4];
            string lines = "";
            try
            {
                if (File.Exists("log.txt"))
                {
                    using (StreamReader streamReader = new StreamReader("log.txt"))
                    {
                        lines = streamReader.ReadToEnd();
                    }
                }
                else
                {
                    return new string[] { "" };
                }

            }
            catch (Exception e)
            {
                throw e;
            }

            // Matches "Rev" followed by a three-part dotted number, "at", a time and word, and
            // "on", then a digits-letters-digits token. The whole match is kept.
            var r = new Regex(@"Rev +[0-9]+[.][0-9]+[.][0-9]+ +at +[0-9]+[:][0-9]+ +[A-z]+ +on +[0-9]+[A-z]+[0-9]+");


            var m = r.Match(lines);

            if (m.Success)
            {
                versionInfo[0] = m.Value;
            }
            else
            {
                versionInfo[0] = "Unable to get PC firmware version";
            }

            // The named group captures only the three-part number inside the quoted "Rev" value on
            // the Embedded Version line.
            r = new Regex("Embedded Version += +\"Rev +(?<ASLVersion>[0-9]+[.][0-9]+[.][0-9]+)\"");


            m = r.Match(lines);

            if (m.Success)
            {
                versionInfo[1] = m.Groups["ASLVersion"].Value;
            }
            else
            {
                versionInfo[1] = "Unable to get ASL firmware version";
            }
            // Underscore suffixes keep these patterns on their own lines, because "Embedded
            // Version_time" does not match the earlier pattern, which needs spaces or '=' after
            // "Version".
            r = new Regex("Embedded Version_time += +\"(?<ASLTime>[0-9]+[:][0-9]+ +[A-z]+)\"");


            m = r.Match(lines);

            if (m.Success)
            {
                versionInfo[2] = m.Groups["ASLTime"].Value;
            }
            else
            {
                versionInfo[2] = "Unable to get ASL firmware version time";
            }
            r = new Regex("Embedded Version_date += +\"(?<ASLDate>[0-9]+[A-z]+[0-9]+)\"");


            m = r.Match(lines);

            if (m.Success)
            {
                versionInfo[3] = m.Groups["ASLDate"].Value;
            }
            else
            {
                versionInfo[3] = "Unable to get ASL firmware version date";
            }

            return versionInfo;

        }

        /// <summary>
        /// Returns true when the ASL version is higher than the PC version, judged by the first of
        /// three dotted parts that differ. Example: PC 2.1.0 against ASL 2.3.1 is equal at part 0
        /// and has 3 &gt; 1 at part 1, so true. PC 3.0.0 against ASL 2.9.9 is decided at part 0, so
        /// false. Equal versions give false.
        /// </summary>
        private static bool CheckIfDowngrade(string PCVer, string ASLVer)
        {
            bool downgrade = false;


            string[] pcVersion = PCVer.Split('.');
            string[] ASLVersion = ASLVer.Split('.');
            int iPCVer = 0;
            int iASLVer = 0;

            for (int k = 0; k < 3; k++)
            {
                // Only FormatException is caught. After one, the numbers from the previous part
                // are compared again. A version with fewer than three parts throws
                // IndexOutOfRangeException out of the method.
                try
                {
                    iPCVer = int.Parse(pcVersion[k]);
                    iASLVer = int.Parse(ASLVersion[k]);
                }
                catch (FormatException ex)
                {
                    MainHandler.ASLLogger.Log("ASLConnector", "Unable to parse version info " + ex.Message);
                }


                if (iASLVer > iPCVer) // Check downgrade.
                    downgrade = true;

                if (k == 2) //third round 
                {
                    if (iPCVer > iASLVer) // check PC actually higher.
                    {
                        break;
                    }
                    // at this point we have a downgrade. 
                    if (downgrade)
                        break;
                    // else continue through the loop.
                    else
                        continue;

                }
                else //not the last value. 
                {
                    if (iPCVer != iASLVer) // the first differing part decides
                        break;
                    else if (downgrade) // PC was higher but we previously met higher ASL
                        break;

                }
            }

            return downgrade;
        }

        #region Enumerated types
        /// <summary>
        /// Stored as a byte in _state. The declaration order matters because EndSim tests State
        /// &gt;= CONNECTED.
        /// </summary>
        public enum StateEnum : byte
        {
            UNCONNECTED,
            CONNECTING,
            CONNECTED,
            INITIALIZESIMULATION,
            SIMULATIONSTARTED,
            SIMULATING,
            PAUSED,
            STOPSIMULATION,
            DISCONNECTING,
            WAITING,
        }

        static List<int> datasequence { get; set; } = new List<int>();
        static int currseq { get; set; } = 0;
        #endregion


    }
}

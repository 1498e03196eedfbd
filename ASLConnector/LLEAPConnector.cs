/*
 * Keeps one process-wide connection to a manikin server and publishes its status through static
 * properties and events. TryConnectManikin holds the mutex while it creates and initializes the
 * manikin and picks an address. It tries a static IP file first, then discovery, then recent
 * legacy alive data. It then connects, reads the manikin type and builds the Variables and Volumes
 * handlers. The manikin library calls back LostConnection when the link drops: on a server
 * shutdown it closes the connector and raises RequestClose, otherwise it retries TryConnectManikin
 * with the stored name. Setting ManikinState raises ManikinStateChange, and setting ManikinType
 * recomputes ManikinAge and raises ManikinTypeChange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using LaerdalSimulatorAPI;
using NetDataLib;

namespace ASLConnector
{
    public static class LLEAPConnector
    {
        /// <summary>
        /// Connection phases that ManikinState stores as a raw byte; the connector casts these
        /// values in before assigning them.
        /// </summary>
        public enum ManikinStateEnum : byte
        {
            UNCONNECTED = 0,
            CONNECTING = 1,
            CONNECTED = 2,
            PAUSED = 3,
            DISCONNECTING = 4,
            WAITING = 5
        }

        /// <summary>
        /// Starts at 0, which is UNCONNECTED, until the first connection attempt.
        /// </summary>
        private static byte _manikinstate = 0;
        private static bool _connected = false;
        private static String _manikinName = "";
        private static ManikinNameEnum _manikinType = ManikinNameEnum.UNKNOWN;
        private static String _manikinAge = "Adult";
        private static IManikin manikin;
        private static Mutex mutex = new Mutex();

        public static VolumesHandler Volumes;
        public static SharedVariablesHandler Variables;

        public static event EventHandler ManikinTypeChange;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation; sender is null because the class is static.
        /// </summary>
        private static void OnManikinTypeChange(EventArgs e)
        {
            EventHandler handler = ManikinTypeChange;
            if (handler != null)
                handler(null, e);
        }

        public static event EventHandler ManikinListChange;
        private static void OnManikinListChange(EventArgs e)
        {
            EventHandler handler = ManikinListChange;
            if (handler != null)
                handler(null, e);
        }

        public static event EventHandler ConnectedManikinNameChange;
        private static void OnConnectedManikinNameChange(EventArgs e)
        {
            EventHandler handler = ConnectedManikinNameChange;
            if (handler != null)
                handler(null, e);
        }

        public static event EventHandler ManikinStateChange;
        private static void OnManikinStateChange(EventArgs e)
        {
            EventHandler handler = ManikinStateChange;
            if (handler != null)
                handler(null, e);
        }

        /// <summary>
        /// The setter raises ManikinStateChange on every assignment, even when the value does not
        /// change, and it runs on the thread that assigned it.
        /// </summary>
        public static byte ManikinState
        {
            get { return _manikinstate; }
            internal set
            {
                _manikinstate = value;
                OnManikinStateChange(EventArgs.Empty);
            }
        }

        private const string IpAddressFile = "staticip.txt";

        public static bool Connected
        {
            get { return _connected; }
        }
        public static string ManikinName { get; private set; }
        public static ManikinNameEnum ManikinType {
            get { return _manikinType; }
            internal set {
                _manikinType = value;

                if (_manikinType == ManikinNameEnum.UNKNOWN)
                {
                    ManikinAge = "Unknown";
                }

                // Maps each listed type to an age group, for example Pediatric4y gives "Pediatric"
                // and SimBaby gives "Baby"; a type not named in any branch falls into the final
                // else.
                if (ManikinType == ManikinNameEnum.Apollo || ManikinType == ManikinNameEnum.ResusiBaby || ManikinType == ManikinNameEnum.Kyle || ManikinType == ManikinNameEnum.JimmyScope1Download  || ManikinType == ManikinNameEnum.JimmyScope2Download)
                {
                    ManikinAge = "Adult";
                }
                else if (ManikinType == ManikinNameEnum.Pediatric4y)
                {
                    ManikinAge = "Pediatric";
                }
                else if (ManikinType == ManikinNameEnum.Susie || ManikinType == ManikinNameEnum.AMY|| ManikinType == ManikinNameEnum.SimBaby || ManikinType == ManikinNameEnum.Simbaby_AEDTest )
                {
                    ManikinAge = "Baby";
                }
                else
                {
                    ManikinAge = "Uknown";
                }

                // Raised after ManikinAge is updated, so handlers read the new type and age
                // together.
                OnManikinTypeChange(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Holds "Adult" until a type is first assigned.
        /// </summary>
        public static String ManikinAge
        {
            get { return _manikinAge; }
            set
            {
                _manikinAge = value;
            }
        }

        /// <summary>
        /// Returns true only when the server accepted the connection and the manikin type could be
        /// read; a call while already connected returns false and leaves the state untouched.
        /// </summary>
        public static bool TryConnectManikin(String manikinName)
        {
            // Every return path below releases this mutex before returning, including the catch
            // blocks.
            mutex.WaitOne();
            
            if (Connected)
            {
                MainHandler.ASLLogger.Log("LLEAPConnector", "Connection already sucessfully established. NOP", null);
                mutex.ReleaseMutex();
                return false;
            }

            try
            {
                ManikinState = (int)LLEAPConnector.ManikinStateEnum.CONNECTING;
                MainHandler.ASLLogger.Log("LLEAPConnector", "Connecting", null);

                // The manikin is created, given its parameter list name and initialized before any
                // discovery or connect call uses it.
                manikin = Tools.CreateManikin(null, null);

                manikin.SetParameterListName("asl");

                manikin.Initialize();

                // If no source below yields an address, this stays empty and Connect is still
                // called with it.
                String LLEAP_IP = "";
                bool staticIpSet = false;
                ManikinInfo server = null;


                //Check for a static Ip address file
                if (File.Exists(IpAddressFile))
                {
                    MainHandler.ASLLogger.Log("LLEAPConnector", "IP address file found.", null);
                    try
                    {
                        if (new FileInfo(IpAddressFile).Length > 0)
                            using (StreamReader reader = new StreamReader(IpAddressFile))
                            {
                                LLEAP_IP = reader.ReadLine();
                                IPAddress address;
                                // Only the first line is used; requiring four dot-separated parts
                                // rejects short forms such as "10.5" that IPAddress.TryParse alone
                                // would accept.
                                if (LLEAP_IP.Split('.').Length != 4 || !IPAddress.TryParse(LLEAP_IP, out address))
                                {
                                    MainHandler.ASLLogger.Log("LLEAPConnector", "Invalid static IP file. Aborting", null);
                                    LLEAP_IP = "";
                                }
                                else
                                {
                                    staticIpSet = true;
                                    MainHandler.ASLLogger.Log("LLEAPConnector", LLEAP_IP + " is a valid IP.", null);
                                }
                            }
                        else
                        {
                            MainHandler.ASLLogger.Log("LLEAPConnector", "staticIP.txt file is empty!", null);
                        }
                    }
                    catch (Exception e)
                    {
                        MainHandler.ASLLogger.Log("LLEAPConnector", "Error reading staticIP.txt: " + e.Message, null);
                    }
                }

                //If connection with static IP failed, try to get a list of available manikin servers

                if (!staticIpSet)
                {
                    // Discovery gets a fixed five-second window before the list is read; the
                    // caller's thread blocks for that time while holding the mutex.
                    manikin.StartDiscovery();
                    Thread.Sleep(5000);

                    IEnumerable<ManikinInfo> discoveryList = manikin.GetDiscoveryList();
                    // Only a null list aborts here; an empty list continues with server still null
                    // and reaches the legacy fallback.
                    if (discoveryList == null)
                    {
                        MainHandler.ASLLogger.Log("LLEAPConnector", "No manikin server discovered. Aborting", null);
                        ManikinState = (int)LLEAPConnector.ManikinStateEnum.UNCONNECTED;
                        mutex.ReleaseMutex();
                        return false;
                    }


                    StringBuilder discoveryLog = new StringBuilder("Discovery List: ");
                    int count = 1;
                    foreach (var srv in discoveryList)
                    {
                        discoveryLog.Append( "\t" +count.ToString() + ") **" + srv.ComputerName+ "**");
                        count++;
                    }
                    MainHandler.ASLLogger.Log("LLEAPConnector", discoveryLog.ToString(), null);

                    // An exact, case-insensitive name match is tried before the looser substring
                    // match.
                    server = discoveryList.FirstOrDefault(candidate => candidate.ComputerName.ToLower().Equals(manikinName.ToLower()));

                    // This is a fallback for an old SDK bug. Avoid using this because this could connect to ResusAnne w/ the name of Anne and vice versa
                    if (server == null)
                    {
                        server = discoveryList.FirstOrDefault(candidate => candidate.ComputerName.ToLower().Contains(manikinName.ToLower()) || manikinName.ToLower().Contains(candidate.ComputerName.ToLower()));
                    }

                    if (server != null)
                    {
                        // Uses the first entry of the server's address list; an empty list makes
                        // First throw, which the outer catch turns into a false result.
                        LLEAP_IP = server.AddressList.First().Item1.ToString();
                    }
                }

                //Fallback for connecting through legacy devices if the server wasn't on the list
                if (server == null && !staticIpSet)
                {
                    // Unlike discovery, the name must equal the sender exactly, including case,
                    // and when several entries match, the last one in the sequence wins.
                    IEnumerable<AliveData> aliveData = ClientFacade.sGet().GetServerAliveDataNoOlderThan(5000d);
                    foreach (AliveData data in aliveData)
                    {
                        StringBuilder builder = new StringBuilder("LegacyConnection\n");
                        builder.Append("Sender: " + data.mSender + "\n");
                        builder.Append("IP: " + data.mIP);

                        if (data.mIP.Split('.').Length == 4 && manikinName == data.mSender) {
                            LLEAP_IP = data.mIP;
                        }

                        MainHandler.ASLLogger.Log("LLEAPConnector", builder.ToString(), null);
                    }

                }



                // Stored even if the connect below fails, because LostConnection reconnects using
                // this name.
                ManikinName = manikinName;

                MainHandler.ASLLogger.Log("LLEAPConnector", "Try to connect to mannikin server: " + ManikinName + " w" +
                                                            "ith IP: " + LLEAP_IP, null);

                // LostConnection is passed as the callback the library uses when the link drops.
                bool isConnected = manikin.Connect(LLEAP_IP, LostConnection);

                if (!isConnected)
                {
                    MainHandler.ASLLogger.Log("LLEAPConnector", "Couldn't connect to server. Aborting", null);
                    ManikinState = (int)LLEAPConnector.ManikinStateEnum.UNCONNECTED;
                    mutex.ReleaseMutex();
                    return false;
                }

                MainHandler.ASLLogger.Log("LLEAPConnector", "Successfully connected to server.", null);

                _connected = true;
                ManikinState = (int)LLEAPConnector.ManikinStateEnum.CONNECTED;

                try
                {
                    // If the type cannot be read, the connection is unusable even though Connect
                    // succeeded.
                    ManikinType = manikin.GetManikinType();
                    MainHandler.ASLLogger.Log("LLEAPConnector", "Detected manikin type as " + ManikinType, null);
                }
                catch (Exception)
                {
                    manikin.StopDiscovery();
                    ManikinType = ManikinNameEnum.UNKNOWN;
                    // The connection cannot be used, so it is closed and Connected cleared.
                    Disconnect();
                    mutex.ReleaseMutex();
                    return false;
                }

                // New handlers are built on each successful connect, replacing those from any
                // earlier session.
                Variables = new SharedVariablesHandler(manikin);
                Volumes = new VolumesHandler(manikin);



                mutex.ReleaseMutex();
                return true;
            }
            catch (Exception e)
            {
                // A failure of the manikin library ends the attempt like the failures above: the
                // state goes back to UNCONNECTED and the mutex is released.
                MainHandler.ASLLogger.Log("LLEAPConnector", "Error connecting to manikin server: " + e.Message, null);
                ManikinState = (int)LLEAPConnector.ManikinStateEnum.UNCONNECTED;
                mutex.ReleaseMutex();
                return false;
            }
        }

        //This function is called when theconnection to the manikin server is lost
        private static void LostConnection(bool shutdown) {
            mutex.WaitOne();
            // Cleared first so the reconnect attempt below is not rejected as already connected.
            _connected = false;

            if (shutdown) {
                MainHandler.ASLLogger.Log("LLEAPConnector", "Lost connection to mannikin" + ManikinName + " because the server shut down. Close LLEAP connector", null);
                ManikinState = (int)LLEAPConnector.ManikinStateEnum.UNCONNECTED;
                // Close disconnects and asks the host to close; the state is already UNCONNECTED
                // when RequestClose subscribers run.
                Close();
            }
            else
            {
                MainHandler.ASLLogger.Log("LLEAPConnector", "Lost connection to mannikin server " + ManikinName, null);
                // A failed reconnect leaves the connector UNCONNECTED with no further retry from
                // here.
                bool success = TryConnectManikin(ManikinName);

                if (success)
                {
                    MainHandler.ASLLogger.Log("LLEAPConnector", "Successfully reconnected to manikin server", null);
                    _connected = true;
                }
                else
                {
                    MainHandler.ASLLogger.Log("LLEAPConnector", "Reconnect wasn't successful", null);
                }
            }
            mutex.ReleaseMutex();
        }

        public static event Action RequestClose;
        /// <summary>
        /// Does not change _connected or ManikinState; callers set those before calling it.
        /// </summary>
        private static void Close()
        {
            manikin.Disconnect();
            if (RequestClose != null)
                RequestClose.Invoke();
        }

        /// <summary>
        /// Does not take the mutex, so TryConnectManikin can call it while holding it; it requires
        /// that a manikin has already been created, otherwise manikin is null and the call throws.
        /// Listeners see two state changes, DISCONNECTING then UNCONNECTED.
        /// </summary>
        public static void Disconnect()
        {
            ManikinState = (int)LLEAPConnector.ManikinStateEnum.DISCONNECTING;
            MainHandler.ASLLogger.Log("LLEAPConnector", "Disconnecting from mannikin server " + ManikinName, null);
            manikin.Disconnect();
            _connected = false;
            ManikinState = (int)LLEAPConnector.ManikinStateEnum.UNCONNECTED;
        }

    }


}

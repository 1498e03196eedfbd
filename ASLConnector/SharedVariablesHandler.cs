/*
 * Keeps the manikin's respiratory parameters (airway and lung resistance, compliance, breathing
 * rate, upper airway obstruction, pneumothorax) in step with variables of the ASL (lung_model) and
 * (spont_breath) modules, in both directions. The constructor gets the parameter handles and
 * starts a 100 ms timer that pumps manikin server data. Connector state changes attach or detach
 * the change handlers, and attaching also copies the current ASL values to the manikin. Each
 * handler converts units with the static converters and writes the other side. To stop a write
 * from bouncing back, the writer queues the receiving handler's name with OmitNext, and that
 * handler removes the name and returns on its next run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Configuration;
using System.Windows;
using System.IO;

using Zeroconf;

using LaerdalSimulatorAPI;
using LaerdalBridgeClient;

using System.Globalization;

using ASLFileHandler;
using static System.Net.Mime.MediaTypeNames;

namespace ASLConnector
{
    /// <summary>
    /// Raises PropertyChanged by hand from property setters and from handlers, so bound views see
    /// changes that come from either side.
    /// </summary>
    public class SharedVariablesHandler : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public event EventHandler NewLaerdalBreathCycle;


        /// <summary>
        /// Passes this as the sender. When nothing is subscribed, no event is raised.
        /// </summary>
        private void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Compliance strings read from ASL and written back verbatim on restore. The obstruction
        /// handler and the pneumothorax handlers both store into these same fields, so a restore
        /// writes whatever was saved last.
        /// </summary>
        public string cRight;
        public string cLeft;


        /// <summary>
        /// Resistance strings read from ASL. The per-lung ones are saved when a pneumothorax
        /// activates. The trachea ones are saved when an obstruction episode begins.
        /// </summary>
        public string rRightIn;
        public string rLeftIn;
        public string rRightOut;
        public string rLeftOut;
        public string rTracheaIn; 
        public string rTracheaOut;
        /// <summary>
        /// Set when a pneumothorax activation switched ASL out of one-compartment mode, so that
        /// deactivation switches it back. The left and right handlers share this one flag, and the
        /// one that activated last decides it.
        /// </summary>
        private bool wasOneCompartment = false;
        /// <summary>
        /// Whether a left or right pneumothorax is active, so a level change while active keeps
        /// the values saved on activation.
        /// </summary>
        private bool pneumothoraxLeftActive = false;
        /// <summary>
        /// Right-side counterpart of pneumothoraxLeftActive. It is only set and cleared by
        /// pneumoThoraxRight_ValueChanged.
        /// </summary>
        private bool pneumothoraxRightActive = false;
        /// <summary>
        /// Last nonzero upper-obstruction percent. A value of 0 means no obstruction is in effect,
        /// so the next obstruction change saves fresh baseline values before it overwrites them.
        /// </summary>
        public double prevAirwayPercent = 0;
        /// <summary>
        /// While true, the resistance, compliance and obstruction handlers and
        /// r_trachea_in_ValueChanged return without syncing. It is toggled under lleaplock by the
        /// VR3Begin and VR3End handlers.
        /// </summary>
        internal bool ignoreLLEAP = false;

        #region externalvariables
        //External values
        public bool Paused
        {
            // Reflects the manikin's pause event state, not a local field.
            get
            {
                return pauseEvent.Value;
            }
            set
            {
                // Acts only on a false-to-true change: it triggers the pause event and notifies.
                // Setting false, or setting true while already paused, does nothing and raises no
                // notification.
                if (pauseEvent.Value == false && value == true)
                { 
                    pauseEvent.Trigger(); 
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Paused"));
                }
            }
        }
        public bool Simulating
        {
            get
            {
                return startEvent.Value;
            }
            set
            {
                // Same one-way rule as Paused: only a false-to-true change triggers the start
                // event.
                if (startEvent.Value == false && value == true)
                { 
                    startEvent.Trigger();
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Simulating"));
                }
            }
        }
        public int AirwayLungResistanceLeftPercent
        {
            get
            {
                return airwayLungResistanceLeftPercent.Value;
            }
            set
            {
                // Writing the manikin parameter fires its ValueChanged event once handlers are
                // attached, so setting this from code pushes the value to ASL unless an OmitNext
                // for that handler is pending.
                airwayLungResistanceLeftPercent.Value = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("AirwayLeftLungResistance"));
            }
        }
        public int AirwayLungResistanceRightPercent
        {
            get
            {
                return airwayLungResistanceRightPercent.Value;
            }
            set
            {
                // Like the left setter, this fires the right-resistance handler, which may write
                // ASL and also mirror the value onto the left side in one-compartment mode.
                airwayLungResistanceRightPercent.Value = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("AirwayRightLungResistance"));
            }
        }
        public int LungCompliancePercent
        {
            get
            {
                return lungCompliancePercent.Value;
            }
            set
            {
                lungCompliancePercent.Value = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("LungCompliancePercent"));
            }
        }
        public int BreathsPerMinute
        {
            get
            {
                return breathsPerMinute.Value;
            }
            set
            {
                // Triggers breathsPerMinute_ValueChanged when attached. A value of 0 there zeroes
                // the ASL inspiratory pressure.
                breathsPerMinute.Value = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("BreathsPerMinute"));
            }
        }
        public double AirwayObstructionUpperPercent
        { 
            get 
            { 
                // The model value is a fraction that is scaled to percent here, for example 0.25
                // gives 25.
                return airwayObstructionUpper.Value * 100; 
            } 
        }

        public bool PneumothoraxLeft
        { // also used for syringe pneumothorax
            get 
            {
                // Convert.ToBoolean on a double is true for any nonzero value, so a partial level
                // such as 0.3 already counts as active.
                return Convert.ToBoolean(pneumothoraxLeft.Value);
            }
        }
        public bool PneumothoraxRight
        {
            get
            {
                return Convert.ToBoolean(pneumothoraxRight.Value);
            }
        }
        public byte BreathingDirection
        {
            get
            {
                // The enum parameter's value is cast straight to byte.
                return (byte)breathingDirection.Value;
            }
            set
            {
                breathingDirection.Value = value;
            }
        }
        public int RightMainstem
        {
            get
            {
                // Reading .Value throws InvalidOperationException while the field is null, which
                // is the case when the bridge client values could not be loaded in the
                // constructor.
                return intubationMistake.Value;
            }
            set
            {
                // Only the local field changes here. No event is raised and nothing is written to
                // the manikin.
                this.intubationMistake = value;
            }
        }
        public int LungVolume
        {
            get
            {
                return externalVentLungVol.Value;
            }
            set
            {
                // Like RightMainstem, this stores locally only, and the getter throws while the
                // field is null.
                this.externalVentLungVol = value;
            }
        }
        public int LungMode
        {
            get
            {
                return lungMode.Value;

            }
            set
            {
                // Stores locally and notifies. The shown code writes nothing further for the lung
                // mode.
                this.lungMode = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("LungMode"));

            }

        }
        #endregion

        #region internalmodelvariables

        /// <summary>
        /// Manikin parameter handles, looked up by name once in the constructor. Their ValueChanged
        /// events drive the manikin-to-ASL direction.
        /// </summary>
        private IParameterAppEventBool pauseEvent;
        private IParameterAppEventBool startEvent;
        private IParameterAppValue<int> airwayLungResistanceLeftPercent;
        private IParameterAppValue<int> airwayLungResistanceRightPercent;
        private IParameterAppValue<int> lungCompliancePercent;
        private IParameterAppValue<int> breathsPerMinute;
        private IParameterModelDouble airwayObstructionUpper;
        private IParameterModelDouble pneumothoraxLeft;
        private IParameterModelDouble pneumothoraxRight;
        private IParameterModelEnum breathingDirection;
        /// <summary>
        /// Null until the constructor reads the bridge client values. If that read throws, they
        /// stay null.
        /// </summary>
        private int? intubationMistake = null;
        private int? externalVentLungVol = null;
        private int? lungMode = null;
        private bool wasPassive = false;
        /// <summary>
        /// Guards ignoreLLEAP. Because it is internal, code elsewhere in the assembly can take the
        /// same lock.
        /// </summary>
        internal object lleaplock = new object();
        #endregion

        private IManikin manikin;

        /// <summary>
        /// Mirror of ASL one_compartment, refreshed only by compartment_ValueChanged and true until
        /// the first such event. It chooses between the trachea-resistance path and the per-lung
        /// path in the sync handlers.
        /// </summary>
        private bool oneCompartment = true;
        /// <summary>
        /// Mirror of ASL in_equal_out_parameters. When it is false, the handlers also write the
        /// matching _out resistance variable.
        /// </summary>
        private bool inEqOut = true;

        /// <summary>
        /// Held in a field so the System.Threading.Timer stays referenced and keeps firing.
        /// </summary>
        private Timer updateTimer;
        private byte lastLaerdalBreathPhase = 0;
        private byte laerdalBreathsToWait = 0;

        /// <summary>
        /// Names of LLEAP-side handlers whose next invocation must be skipped. See OmitNext. The
        /// handlers run on the timer and on ASL threads, so every access locks the list.
        /// </summary>
        private List<string> omitNextLLEAPUpdate = new List<string>();
        private bool lungModelHooked = false;

        private string streamData;
        public NetworkStream stream;
        public TcpClient client;
        public StreamWriter writer;
        private byte[] streamBuffer;

        /// <summary>
        /// ASL spontaneous inspiratory pressure saved when the manikin rate drops to 0, and written
        /// back once the rate becomes nonzero again. It is 0 until first saved.
        /// </summary>
        private double prevInspPercent;
        /// <summary>
        /// Change handlers are not attached here. They wait for the Connected connector state, so
        /// until then no value flows in either direction.
        /// </summary>
        public SharedVariablesHandler(IManikin Manikin)
        {
            manikin = Manikin;

            pauseEvent = manikin.GetParameterAppEventBool("Pause Simulation");
            startEvent = manikin.GetParameterAppEventBool("Start Simulation");
            airwayLungResistanceLeftPercent = manikin.GetParameterAppValue<int>("Laerdal.Response.Airway.LungResistanceLeft_Percent");
            airwayLungResistanceRightPercent = manikin.GetParameterAppValue<int>("Laerdal.Response.Airway.LungResistanceRight_Percent");
            lungCompliancePercent = manikin.GetParameterAppValue<int>("Laerdal.Response.Airway.LungCompliance_Percent");
            breathsPerMinute = manikin.GetParameterAppValue<int>("Laerdal.Response.Respiration.RR_BreathsPerMinute");
            breathingDirection = manikin.GetParameterModelEnum("breathingDirection");

            airwayObstructionUpper = manikin.GetParameterModelDouble("airwayObstructionUpper");
            pneumothoraxLeft = manikin.GetParameterModelDouble("pneumothoraxLeft");
            pneumothoraxRight = manikin.GetParameterModelDouble("pneumothoraxRight");
            // These three values come from the bridge client. On failure the error is only logged
            // with logIt false, and the nullable fields keep null.
            try
            {
                lungMode = MainHandler.BridgeClient.LungMode;
                externalVentLungVol = MainHandler.BridgeClient.LungVolume;
                intubationMistake = MainHandler.BridgeClient.RightMainstem;
            }
            catch(Exception e)
            {
                MainHandler.ASLLogger.Log("SharedVarsHandler", "Couldn't load 6.3 paramters " + e, logIt: false);
            }
            // A due time of 0 runs the first callback at once on a thread-pool thread, then every
            // 100 ms. Callbacks may overlap if one takes longer than the period.
            updateTimer = new Timer(this.ProcessDataFromServer, this, 0, 100);

            // These are static events, so the handler is invoked for connector-wide state changes
            // and VR3 phases.
            ASLConnector.StateChange += ASLConnector_StateChange;
            ASLParameterManager.VR3Begin += ASLParameterManager_VR3Begin;
            ASLParameterManager.VR3End += ASLParameterManager_VR3End;

        }

        private void ASLParameterManager_VR3End(object sender, EventArgs e)
        {
            // Taken under lleaplock so handlers running on other threads see a consistent flag.
            lock(lleaplock)
            {
                ignoreLLEAP = false;
            }
            MainHandler.ASLLogger.Log("Shared Variable Handler", "LLEAP Ignore DISABLED");
        }

        private void ASLParameterManager_VR3Begin(object sender, EventArgs e)
        {

            lock (lleaplock)
            {
                ignoreLLEAP = true;
            }
            MainHandler.ASLLogger.Log("Shared Variable Handler", "LLEAP Ignore ENABLED");
        }

        #region"LLEAPConnector functions"
        /// <summary>
        /// SetLLEAPVars runs once every handler is attached, so the echoes of its writes use up
        /// the omits it queues. lungModelHooked stops a second
        /// Connected state from attaching every handler twice, which would run each sync twice per
        /// change.
        /// </summary>
        private void ConnectLLEAPChangedEvents()
        {
            // Without this guard, a second Connected state would attach every handler again, and
            // each change would then be handled twice.
            if(lungModelHooked == false)
            {
                MainHandler.ASLLogger.Log("SharedVarsHandler", "Lung model wasn't hooked, hook it");
                airwayLungResistanceLeftPercent.ValueChanged += this.airwayLungResistanceLeftPercent_ValueChanged;
                airwayLungResistanceRightPercent.ValueChanged += this.airwayLungResistanceRightPercent_ValueChanged;
                lungCompliancePercent.ValueChanged += this.lungCompliancePercent_ValueChanged;
                startEvent.ValueChanged += this.startEvent_ValueChanged;
                breathsPerMinute.ValueChanged += this.breathsPerMinute_ValueChanged;
                airwayObstructionUpper.ValueChanged += this.airwayObstructionUpper_ValueChanged;
                pneumothoraxLeft.ValueChanged += this.pneumoThoraxLeft_ValueChanged;
                pneumothoraxRight.ValueChanged += this.pneumoThoraxRight_ValueChanged;

                // Each of these variables must exist, because the GetVariable result is
                // dereferenced directly. SetVR3Value, by contrast, checks for null.
                ASLParameterManager.GetVariable("(lung_model)", "r_trachea_in").SendEvent += this.r_trachea_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "r_left_in").SendEvent += this.r_left_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "r_right_in").SendEvent += this.r_right_in_ValueChanged;
                // Both compliance variables share c_ValueChanged, which recomputes the manikin
                // compliance from both of them.
                ASLParameterManager.GetVariable("(lung_model)", "c_left_s0_a1").SendEvent += this.c_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "c_right_s0_a1").SendEvent += this.c_ValueChanged;
                ASLParameterManager.GetVariable("(spont_breath)", "breathing_rate").SendEvent += this.breathing_rate_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "one_compartment").SendEvent += this.compartment_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "in_equal_out_parameters").SendEvent += this.inEqOut_ValueChanged;
                ASLParameterManager.GetVariable("(spont_breath)", "spont_insp_pressure").SendEvent += this.inspPressure_ValueChanged;
                // Runs after every handler is attached, so the omits it queues are consumed by the
                // manikin echoes of its writes.
                SetLLEAPVars();

                lungModelHooked = true;
            }
            else
            {
                MainHandler.ASLLogger.Log("SharedVarsHandler", "Changed events already connected");
            }
        }
        /// <summary>
        /// Mirrors ConnectLLEAPChangedEvents handler for handler. The flag keeps a repeated
        /// Unconnected state from removing handlers that were never added.
        /// </summary>
        private void DisconnectLLEAPChangedEvents()
        {
            if(lungModelHooked == true)
            {
                MainHandler.ASLLogger.Log("SharedVarsHandler", "Lung model was hooked, unhook it");

                airwayLungResistanceLeftPercent.ValueChanged -= this.airwayLungResistanceLeftPercent_ValueChanged;
                airwayLungResistanceRightPercent.ValueChanged -= this.airwayLungResistanceRightPercent_ValueChanged;
                lungCompliancePercent.ValueChanged -= this.lungCompliancePercent_ValueChanged;
                startEvent.ValueChanged -= this.startEvent_ValueChanged;
                breathsPerMinute.ValueChanged -= this.breathsPerMinute_ValueChanged;
                airwayObstructionUpper.ValueChanged -= this.airwayObstructionUpper_ValueChanged;
                pneumothoraxLeft.ValueChanged -= this.pneumoThoraxLeft_ValueChanged;
                pneumothoraxRight.ValueChanged -= this.pneumoThoraxRight_ValueChanged;

                ASLParameterManager.GetVariable("(lung_model)", "r_trachea_in").SendEvent -= this.r_trachea_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "r_left_in").SendEvent -= this.r_left_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "r_right_in").SendEvent -= this.r_right_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "c_left_s0_a1").SendEvent -= this.c_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "c_right_s0_a1").SendEvent -= this.c_ValueChanged;
                ASLParameterManager.GetVariable("(spont_breath)", "breathing_rate").SendEvent -= this.breathing_rate_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "one_compartment").SendEvent -= this.compartment_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "in_equal_out_parameters").SendEvent -= this.inEqOut_ValueChanged;
                ASLParameterManager.GetVariable("(spont_breath)", "spont_insp_pressure").SendEvent -= this.inspPressure_ValueChanged;

                lungModelHooked = false;
            }
            else
            {
                MainHandler.ASLLogger.Log("SharedVarsHandler", "Changed events already unhooked");
            }
        }
        /// <summary>
        /// Runs when ASL's spontaneous inspiratory pressure changes, and maps "no spontaneous
        /// effort" onto a manikin rate of 0. For example, pressure 5 to 0 sets wasPassive and the
        /// manikin rate to 0. A later change from 0 to 3 restores the rate from breathing_rate, for
        /// instance 12, and clears wasPassive. A change between two nonzero pressures leaves the
        /// rate alone.
        /// </summary>
        private void inspPressure_ValueChanged(object sender, EventArgs e)
        {
            lock (omitNextLLEAPUpdate)
            {
                if (omitNextLLEAPUpdate.Contains("inspPressure_ValueChanged"))
                {
                    omitNextLLEAPUpdate.Remove("inspPressure_ValueChanged");
                    return;
                }
            }
            if (ASLParameterManager.GetDouble("(spont_breath)", "spont_insp_pressure") == 0)
            {
                wasPassive = true;
                // Queued so breathsPerMinute_ValueChanged skips this echo and does not push the 0
                // back to ASL as a pressure reset.
                OmitNext("breathsPerMinute_ValueChanged");
                breathsPerMinute.Value = 0;
            }

            else if (wasPassive == true)
            {
                OmitNext("breathsPerMinute_ValueChanged");
                breathsPerMinute.Value = ASLParameterManager.GetInt("(spont_breath)", "breathing_rate");
                wasPassive = false;
            }
         }
        /// <summary>
        /// Copies the ASL state to the manikin. In one-compartment mode, the trachea resistance
        /// snapped to 0/33/67/100 goes to both sides and compliance is taken from the left value
        /// alone. In two-compartment mode, each side takes its own r_*_in and compliance is the
        /// mean of both. The rate is written last. Every manikin write is preceded by the matching
        /// OmitNext, so none of them travels back to ASL.
        /// </summary>
        private void SetLLEAPVars()
        {
            MainHandler.ASLLogger.Log("SharedVarsHandler", "Changed events connected. Initialize LLEAP variables to match ASL values.");
            if (oneCompartment)
            {
                double tracheaResistance = ASLParameterManager.GetDouble("(lung_model)", "r_trachea_in");
                double compliance = ASLParameterManager.GetDouble("(lung_model)", "c_left_s0_a1");
                // The cast is exact because the converter only returns 0, 33, 67 or 100.
                int lleapResistance = (int)ConvertToLLEAPAirwayResistance(tracheaResistance);
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                airwayLungResistanceLeftPercent.Value = lleapResistance;
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                airwayLungResistanceRightPercent.Value = lleapResistance;
                OmitNext("lungCompliancePercent_ValueChanged");
                lungCompliancePercent.Value = ConvertToLLEAPLungCompliance(compliance);
            }
            else
            {
                double leftResistance = ASLParameterManager.GetDouble("(lung_model)", "r_left_in");
                double rightResistance = ASLParameterManager.GetDouble("(lung_model)", "r_right_in");
                double leftCompliance = ASLParameterManager.GetDouble("(lung_model)", "c_left_s0_a1");
                double rightCompliance = ASLParameterManager.GetDouble("(lung_model)", "c_right_s0_a1");
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                airwayLungResistanceLeftPercent.Value = ConvertToLLEAPLungResistance(leftResistance);
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                airwayLungResistanceRightPercent.Value = ConvertToLLEAPLungResistance(rightResistance);
                OmitNext("lungCompliancePercent_ValueChanged");
                // For example, left 100 and right 60 give a mean of 80, which is then converted.
                lungCompliancePercent.Value = ConvertToLLEAPLungCompliance((leftCompliance + rightCompliance) / 2);
            }
            OmitNext("breathsPerMinute_ValueChanged");
            breathsPerMinute.Value = ASLParameterManager.GetInt("(spont_breath)", "breathing_rate");
        }
        #endregion

        private void ASLConnector_StateChange(object sender, EventArgs e)
        {
            // Reads the static connector state at the time the event is handled, not a value
            // passed with the event.
            switch (ASLConnector.State)
            {
                case ConnectorState.Simulating:
                    // Goes through the property, so the manikin start event fires only on its
                    // first false-to-true change.
                    Simulating = true;
                    break;
                case ConnectorState.Paused:
                    Paused = true;
                    break;
                case ConnectorState.Connected:
                    MainHandler.ASLLogger.Log("SharedVarsHandler", "Connected to ASL. Connect changed events.");
                    ConnectLLEAPChangedEvents();
                    break;
                case ConnectorState.Unconnected:
                    MainHandler.ASLLogger.Log("SharedVarsHandler", "Unconnected from ASL. Disconnect changed events.");
                    DisconnectLLEAPChangedEvents();
                    break;
                case ConnectorState.Pausing:
                case ConnectorState.Resuming:
                case ConnectorState.Simulation_Stopped:
                    break;
            }
        }

        /// <summary>
        /// Timer callback. The argument is the state object passed to the Timer, which is this
        /// instance. While the manikin is disconnected, this logs on every 100 ms tick.
        /// </summary>
        private void ProcessDataFromServer(Object sender)
        {
            if (manikin.IsConnected)
            {
                manikin.ProcessDataFromServer();
            }
            else
            {
                MainHandler.ASLLogger.Log("SharedVariablesHandler", "No manikin connected, don't process data from server.");
            }
        }

        /// <summary>
        /// Writes one ASL variable from the manikin side. An unknown module or variable is logged
        /// and nothing is written. A value whose string equals the stored string is skipped, so no
        /// write and no event happen. The comparison is on text, so "10" and "10.0" count as
        /// different.
        /// </summary>
        private void SetVR3Value(string Module, string Variable, string Value, EventHandler Handler)
        {
            VariableData variableData = ASLParameterManager.GetVariable(Module, Variable);
            bool dontCheckForValueChanges = false;
            if(variableData == null)
            {
                MainHandler.ASLLogger.Log("SharedVariablesHandler", "Variable: " + Variable + " or Module "+Module+"was not found! Setting value failed!");
                return;
            }
            // The non-short-circuit | evaluates both operands. With dontCheckForValueChanges
            // false, only the string equality decides.
            if (variableData.Value == Value | dontCheckForValueChanges)
            {
                MainHandler.ASLLogger.Log("SharedVariablesHandler", "Variable: " + Variable + " is being ignored.", logIt: false);
            }
            else
            {
                MainHandler.ASLLogger.Log("SharedVariablesHandler", $"Variable:{Variable}\nValue: {Value}\nInternal Value: {variableData.Value}", logIt:false);
                // Handler is detached while the write is made, so the matching ASL-side handler is
                // not subscribed to answer it by writing back to the manikin. A null Handler makes
                // both the -= and the += no-ops. If Set throws, the re-attach is skipped.
                variableData.SendEvent -= Handler;
                ASLParameterManager.Set(variableData, Value,false);
                variableData.SendEvent += Handler;
            }
        }


        private void UnhookLungModelParameters()
        {
            if(lungModelHooked)
            {
                ASLParameterManager.GetVariable("(lung_model)", "r_trachea_in").SendEvent -= this.r_trachea_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "r_left_in").SendEvent -= this.r_left_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "r_right_in").SendEvent -= this.r_right_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "c_left_s0_a1").SendEvent -= this.c_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "c_right_s0_a1").SendEvent -= this.c_ValueChanged;
                lungModelHooked = false;
            }
        }
        private void HookLungModelParameters()
        {
            if(lungModelHooked)
            {
                ASLParameterManager.GetVariable("(lung_model)", "r_trachea_in").SendEvent += this.r_trachea_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "r_left_in").SendEvent += this.r_left_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "r_right_in").SendEvent += this.r_right_in_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "c_left_s0_a1").SendEvent += this.c_ValueChanged;
                ASLParameterManager.GetVariable("(lung_model)", "c_right_s0_a1").SendEvent += this.c_ValueChanged;
                lungModelHooked = true;
            }
        }

        #region ValueChangedFunctionsLLEAPtoStep

      
        /// <summary>
        /// Queues a one-shot skip for the named handler, which removes the name on its next run.
        /// Duplicates collapse into one entry, so repeated calls before that run still skip only a
        /// single invocation. For example, the one-compartment left-resistance path queues its own
        /// name up to three times but leaves one pending entry.
        /// </summary>
        private void OmitNext(string Handler)
        {
            lock (omitNextLLEAPUpdate)
            {
                if (!omitNextLLEAPUpdate.Contains(Handler))
                {
                    omitNextLLEAPUpdate.Add(Handler);
                }
            }
        }
        #region leftresistancefunctions
        /// <summary>
        /// Manikin-to-ASL for the left resistance percent. It checks ignoreLLEAP, then a pending
        /// omit, and both early returns happen before BeginSet, so every BeginSet reached is paired
        /// with the EndSet at the end. In one-compartment mode the percent drives r_trachea_in, and
        /// r_trachea_out when inEqOut is false, and is then mirrored onto the right side. In
        /// two-compartment mode it drives r_left_in, and r_left_out when inEqOut is false.
        /// </summary>
        private void airwayLungResistanceLeftPercent_ValueChanged(object sender, PropertyChangedEventArgs args)
        {
            lock(lleaplock)
            {
                if(ignoreLLEAP)
                {
                    MainHandler.ASLLogger.Log("Shared Variable Handler", "LLEAP Ignore TRIGGERED - Resistance Left");
                    return;
                }
            }
            lock (omitNextLLEAPUpdate)
            {
                if (omitNextLLEAPUpdate.Contains("airwayLungResistanceLeftPercent_ValueChanged"))
                {
                    omitNextLLEAPUpdate.Remove("airwayLungResistanceLeftPercent_ValueChanged");
                    return;
                }
            }
            BeginSet();
            string Value;
            if (oneCompartment)
            {
                // Invariant culture keeps '.' as the decimal separator whatever the locale, which
                // matters because SetVR3Value compares and writes strings.
                Value = ConvertToASLAirwayResistance(AirwayLungResistanceLeftPercent).ToString(CultureInfo.InvariantCulture);
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                SetVR3Value("(lung_model)", "r_trachea_in", Value, r_trachea_in_ValueChanged);
                MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: r_trachea_in from module (lung_model)");
                if (!inEqOut)
                {
                    OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                    OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                    SetVR3Value("(lung_model)", "r_trachea_out", Value, null);

                    MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: r_trachea_out from module (lung_model)");
                }
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                // Goes through the property, so PropertyChanged is raised and the right handler
                // fires. That handler consumes the omit queued just above and returns, which keeps
                // the two sides equal without a second ASL write.
                AirwayLungResistanceRightPercent = AirwayLungResistanceLeftPercent;
            }
            else
            {
                // In two-compartment mode, each side maps to its own lung resistance and nothing
                // is mirrored onto the other side.
                Value = ConvertToASLLungResistance(AirwayLungResistanceLeftPercent).ToString(CultureInfo.InvariantCulture);
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                SetVR3Value("(lung_model)", "r_left_in", Value, r_left_in_ValueChanged);
                MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: r_left_in from module (lung_model)");

                if (!inEqOut)
                {
                    SetVR3Value("(lung_model)", "r_left_out", Value, null);

                    MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: r_left_out from module (lung_model)");
                }
            }
            EndSet();
            //send the property to change the slider in the frontend
            this.OnPropertyChanged(new PropertyChangedEventArgs("airwayLeftLungResistance"));
        }
        /// <summary>
        /// Closes the bracket opened by BeginSet. The ASL writes a handler makes between the two
        /// calls form one BeginSet/EndSet group in ASLParameterManager.
        /// </summary>
        private void EndSet()
        {
            ASLParameterManager.EndSet();
        }

        private void BeginSet()
        {
            ASLParameterManager.BeginSet();
        }
        /// <summary>
        /// Mirror image of the left handler. In one-compartment mode it writes the trachea
        /// resistance and copies the right value onto the left side. Otherwise it writes
        /// r_right_in, and r_right_out when inEqOut is false.
        /// </summary>
        private void airwayLungResistanceRightPercent_ValueChanged(object sender, PropertyChangedEventArgs args)
        {
            lock (lleaplock)
            {
                if (ignoreLLEAP)
                {
                    MainHandler.ASLLogger.Log("Shared Variable Handler", "LLEAP Ignore TRIGGERED - Resistance Right");
                    return;
                }
            }
            lock (omitNextLLEAPUpdate)
            {
                if (omitNextLLEAPUpdate.Contains("airwayLungResistanceRightPercent_ValueChanged"))
                {
                    omitNextLLEAPUpdate.Remove("airwayLungResistanceRightPercent_ValueChanged");
                    return;
                }
            }
            BeginSet();
            string Value;
            if (oneCompartment)
            {
                Value = ConvertToASLAirwayResistance(AirwayLungResistanceRightPercent).ToString(CultureInfo.InvariantCulture);
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                SetVR3Value("(lung_model)", "r_trachea_in", Value, r_trachea_in_ValueChanged);
                MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: r_trachea_in from module (lung_model)");
                if (!inEqOut)
                {
                    OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                    OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                    SetVR3Value("(lung_model)", "r_trachea_out", Value, null);

                    MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: r_trachea_out from module (lung_model)");
                }
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                AirwayLungResistanceLeftPercent = AirwayLungResistanceRightPercent;

            }
            else
            {
                Value = ConvertToASLLungResistance(AirwayLungResistanceRightPercent).ToString(CultureInfo.InvariantCulture);
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                SetVR3Value("(lung_model)", "r_right_in", Value, r_right_in_ValueChanged);
                MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: r_right_in from module (lung_model)");

                if (!inEqOut)
                {
                    SetVR3Value("(lung_model)", "r_right_out", Value, null);

                    MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: r_right_out from module (lung_model)");
                }
            }
            EndSet();
            //see above
            this.OnPropertyChanged(new PropertyChangedEventArgs("airwayRightLungResistance"));
        }
        #endregion

        /// <summary>
        /// Acts only in one-compartment mode, where the percent is converted once and written to
        /// both ASL compliance variables with c_ValueChanged detached. In two-compartment mode, a
        /// manikin compliance change writes nothing to ASL. Unlike the resistance handlers, this
        /// one makes its writes without a BeginSet/EndSet bracket.
        /// </summary>
        private void lungCompliancePercent_ValueChanged(object sender, PropertyChangedEventArgs args)
        {
            lock (lleaplock)
            {
                if (ignoreLLEAP)
                {
                    MainHandler.ASLLogger.Log("Shared Variable Handler", "LLEAP Ignore TRIGGERED - Compliance");
                    return;
                }
            }
            lock (omitNextLLEAPUpdate)
            {
                if (omitNextLLEAPUpdate.Contains("lungCompliancePercent_ValueChanged"))
                {
                    omitNextLLEAPUpdate.Remove("lungCompliancePercent_ValueChanged");
                    return;
                }
            }

            if(oneCompartment)
            {
                string Value = ConvertToASLLungCompliance(lungCompliancePercent.Value).ToString(CultureInfo.InvariantCulture);
                SetVR3Value("(lung_model)", "c_left_s0_a1", Value, c_ValueChanged);
                SetVR3Value("(lung_model)", "c_right_s0_a1", Value, c_ValueChanged);
                MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: c_left_s0_a1_out from module (lung_model)");
                MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + Value + " to variable: c_right_s0_a1_out from module (lung_model)");
                this.OnPropertyChanged(new PropertyChangedEventArgs("LungCompliancePercent"));
            }
       

        }
        private void startEvent_ValueChanged(object sender, PropertyChangedEventArgs e)
        {
        }
        /// <summary>
        /// Manikin-to-ASL for the breathing rate, where a rate of 0 means a passive patient. For
        /// example, rate 0 while the pressure is 4.5 saves 4.5 and writes "0" to the pressure. A
        /// later rate of 14 writes "4.5" back and then writes breathing_rate "14". The omit queued
        /// for inspPressure_ValueChanged keeps the pressure change from setting the manikin rate
        /// again.
        /// </summary>
        private void breathsPerMinute_ValueChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (omitNextLLEAPUpdate)
            {
                if (omitNextLLEAPUpdate.Contains("breathsPerMinute_ValueChanged"))
                {
                    omitNextLLEAPUpdate.Remove("breathsPerMinute_ValueChanged");
                    return;
                }
            }
            if (breathsPerMinute.Value == 0)
            {
                prevInspPercent = ASLParameterManager.GetDouble("(spont_breath)", "spont_insp_pressure");
                OmitNext("inspPressure_ValueChanged");
                SetVR3Value("(spont_breath)", "spont_insp_pressure", "0",null);
                MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + breathsPerMinute.Value.ToString() + " to variable: breathing_rate from module (spont_breath), make patient passive.");
            }
            else
            {
                // The pressure is restored only when it is currently 0. If no pressure was ever
                // saved, prevInspPercent is 0, and SetVR3Value skips writing "0" as unchanged.
                if (ASLParameterManager.GetDouble("(spont_breath)", "spont_insp_pressure") == 0)
                {
                    //set it back to what it was before
                    OmitNext("inspPressure_ValueChanged");
                    SetVR3Value("(spont_breath)", "spont_insp_pressure", prevInspPercent.ToString(CultureInfo.InvariantCulture), null);
                }
                                
                // breathing_rate_ValueChanged is detached for this write, so it does not copy the
                // rate straight back to the manikin.
                SetVR3Value("(spont_breath)", "breathing_rate", breathsPerMinute.Value.ToString(), breathing_rate_ValueChanged);
                MainHandler.ASLLogger.Log("LLEAPConnector", "LLEAP set value: " + breathsPerMinute.Value.ToString() + " to variable: breathing_rate from module (spont_breath)");
            }
        }
        /// <summary>
        /// Applies or lifts an upper airway obstruction by overriding the ASL trachea resistance
        /// and both compliances. For example, 0 to 30 saves the baseline and writes values for 30.
        /// Then 30 to 60 keeps that baseline and writes values for 60. Finally 60 to 0 restores the
        /// saved baseline and resets prevAirwayPercent to 0.
        /// </summary>
        private void airwayObstructionUpper_ValueChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (lleaplock)
            {
                if (ignoreLLEAP)
                {
                    MainHandler.ASLLogger.Log("Shared Variable Handler", "LLEAP Ignore TRIGGERED - Obstruction Upper");
                    return;
                }
            }
            if (prevAirwayPercent == 0)//store previous values, if this function hasn't run yet
            {
                // Values are read as strings, so the restore writes back the exact stored text and
                // SetVR3Value's string comparison matches the original.
                cRight = ASLParameterManager.GetString("(lung_model)", "c_right_s0_a1");
                cLeft = ASLParameterManager.GetString("(lung_model)", "c_left_s0_a1");
                rTracheaIn = ASLParameterManager.GetString("(lung_model)", "r_trachea_in");
                rTracheaOut = ASLParameterManager.GetString("(lung_model)", "r_trachea_out");
            }
            if (AirwayObstructionUpperPercent == 0) //if airway is not restricted
            {
                prevAirwayPercent = 0;
                // The compliance handler stays detached for the whole restore and is re-attached
                // after EndSet. Any manikin compliance echo in that window therefore never reaches
                // ASL.
                lungCompliancePercent.ValueChanged -= this.lungCompliancePercent_ValueChanged;
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                OmitNext("lungCompliancePercent_ValueChanged");

                BeginSet();

                if (!inEqOut)
                {
                    SetVR3Value("(lung_model)", "r_trachea_out", rTracheaOut, null);
                    OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                    OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                }
                SetVR3Value("(lung_model)", "r_trachea_in", rTracheaIn, r_trachea_in_ValueChanged);

                SetVR3Value("(lung_model)", "c_left_s0_a1", cLeft, c_ValueChanged);
                OmitNext("lungCompliancePercent_ValueChanged");
                SetVR3Value("(lung_model)", "c_right_s0_a1", cRight, c_ValueChanged);

                EndSet();
                MainHandler.ASLLogger.Log("LLEAPConnector", "Airway obstruction deactvated, previous breath parameter values have been restored");
                lungCompliancePercent.ValueChanged += this.lungCompliancePercent_ValueChanged;
            }

            else
            {
                // The compliance and resistance are derived from the same percent.
                // ConvertObstructionToASLCompliance is hyperbolic in the percent, while
                // ConvertObstructionToASLResistance is linear.
                prevAirwayPercent = AirwayObstructionUpperPercent;
                string C = ConvertObstructionToASLCompliance(AirwayObstructionUpperPercent).ToString(CultureInfo.InvariantCulture);
                string R = ConvertObstructionToASLResistance(AirwayObstructionUpperPercent).ToString(CultureInfo.InvariantCulture);
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                OmitNext("lungCompliancePercent_ValueChanged");
                BeginSet();
                if (!inEqOut)
                {
                    SetVR3Value("(lung_model)", "r_trachea_out", R, null);
                    OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                    OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                }
                SetVR3Value("(lung_model)", "r_trachea_in", R, r_trachea_in_ValueChanged);
                SetVR3Value("(lung_model)", "c_left_s0_a1", C, c_ValueChanged);
                OmitNext("lungCompliancePercent_ValueChanged");
                SetVR3Value("(lung_model)", "c_right_s0_a1", C, c_ValueChanged);
                EndSet();
                MainHandler.ASLLogger.Log("LLEAPConnector", "Set r_trachea value to: " + R + " in order to simulate upper airway obstruction");
                MainHandler.ASLLogger.Log("LLEAPConnector", "Set c_left_s0_a1 and c_right_s0_a1 value to: " + C + " in order to simulate upper airway obstruction");
            }
        }
        /// <summary>
        /// Activation runs once per episode. It switches ASL to two-compartment mode if needed and
        /// remembers that it did so. It saves the left lung's r and c strings and sets c_left_s0_a1
        /// to "400". The else branch runs for every false value, active or not, so it writes cLeft
        /// back even when this handler never saved it, and then restores one-compartment mode if
        /// the activation had left it.
        /// </summary>
        private void pneumoThoraxLeft_ValueChanged(object sender, PropertyChangedEventArgs e)
        {
            //LLEAP: a percentage (0 - 100), where 0 is no Pneumothorax and 100 is a collapse of the left lung. 
            //ASL Simulink: is from true to false: true sets no leakage, false leaks one-compartment lung out into the air.
            
            BeginSet();
            if (PneumothoraxLeft && !pneumothoraxLeftActive)
            {
                pneumothoraxLeftActive = true;
                if(oneCompartment)
                {
                    // oneCompartment itself changes only when compartment_ValueChanged runs for
                    // this switch, and that handler also zeroes both manikin resistances.
                    ASLParameterManager.Set("(lung_model)", "one_compartment", false);
                    wasOneCompartment = true;
                    
                }
                else
                {
                    wasOneCompartment = false;
                }
                //whichever is 'left', set c_left_s0_a1 to 400, store the previous r and c and then revert them again
                rLeftIn = ASLParameterManager.GetString("(lung_model)", "r_left_in");
                cLeft = ASLParameterManager.GetString("(lung_model)", "c_left_s0_a1");
                if (!inEqOut)
                {
                    rLeftOut = ASLParameterManager.GetString("(lung_model)", "r_left_out");
                }
                // The same 400 that ConvertObstructionToASLCompliance returns at 100 percent and
                // that ConvertToLLEAPLungCompliance uses as its upper clamp.
                string cclose = 400.ToString(CultureInfo.InvariantCulture);
                // Skips the manikin compliance echo caused when c_ValueChanged, which is attached
                // elsewhere, reacts to later compliance changes.
                OmitNext("lungCompliancePercent_ValueChanged");
                SetVR3Value("(lung_model)", "c_left_s0_a1", cclose, c_ValueChanged);
                MainHandler.ASLLogger.Log("LLEAPConnector", "Left pneumothorax activated");
                
            }
            else if (!PneumothoraxLeft)
            {  
                pneumothoraxLeftActive = false;
                OmitNext("lungCompliancePercent_ValueChanged");
                SetVR3Value("(lung_model)", "c_left_s0_a1", cLeft, c_ValueChanged);
                if (wasOneCompartment)
                {
                    OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                    OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                    ASLParameterManager.Set("(lung_model)", "one_compartment", true, false);
                }
                MainHandler.ASLLogger.Log("LLEAPConnector", "Left pneumothorax deactivated");
            }
            EndSet();
        }
        /// <summary>
        /// Same sequence as the left handler for the right lung. Its deactivation branch restores
        /// one-compartment mode without first queuing the resistance omits that the left branch
        /// queues.
        /// </summary>
        private void pneumoThoraxRight_ValueChanged(object sender, PropertyChangedEventArgs e)
        {
            BeginSet();
            if (PneumothoraxRight && !pneumothoraxRightActive)
            {
                pneumothoraxRightActive = true;
                if (oneCompartment)
                {
                    ASLParameterManager.Set("(lung_model)", "one_compartment", false);
                    wasOneCompartment = true;
                }
                else
                {
                    wasOneCompartment = false;
                }
                rRightIn = ASLParameterManager.GetString("(lung_model)", "r_right_in");
                cRight = ASLParameterManager.GetString("(lung_model)", "c_right_s0_a1");

                if (!inEqOut)
                {
                    rRightOut = ASLParameterManager.GetString("(lung_model)", "r_right_out");
                }
                string cclose = 400.ToString(CultureInfo.InvariantCulture);
                OmitNext("lungCompliancePercent_ValueChanged");
                SetVR3Value("(lung_model)", "c_right_s0_a1", cclose, c_ValueChanged);
                MainHandler.ASLLogger.Log("LLEAPConnector", "Right pneumothorax activated");

            }
            else if (!PneumothoraxRight)
            {
                pneumothoraxRightActive = false;
                OmitNext("lungCompliancePercent_ValueChanged");
                SetVR3Value("(lung_model)", "c_right_s0_a1", cRight, c_ValueChanged);
                if (wasOneCompartment)
                {
                    ASLParameterManager.Set("(lung_model)", "one_compartment", true, false);
                }
                MainHandler.ASLLogger.Log("LLEAPConnector", "Right pneumothorax deactivated");
            }
            EndSet();
        }
        #endregion

    #region ValueChangedFunctionsSteptoLLEAP
        private void intubationMistake_ValueChanged(object sender, PropertyChangedEventArgs e)
        { 
        }
        private void lungMode_ValueChanged(object sender, PropertyChangedEventArgs e)
        {
            MainHandler.ASLLogger.Log("LLEAP Connector", "set the lung Mode to " + this.LungMode.ToString());
        }

        /// <summary>
        /// ASL-to-manikin for the trachea resistance, snapped to 0/33/67/100 and written to both
        /// manikin sides. It also honours ignoreLLEAP and, unlike r_left_in_ValueChanged, runs
        /// without checking oneCompartment. Each write is preceded by an omit so neither manikin
        /// handler writes back to ASL.
        /// </summary>
        private void r_trachea_in_ValueChanged(object sender, EventArgs args)
        {
            lock(lleaplock)
            {
                if(ignoreLLEAP)
                {
                    MainHandler.ASLLogger.Log("Shared Variable Handler", "LLEAP Ignore TRIGGERED - R Trachea In");
                    return;
                }
            }
            //This is entering synchronously from the Async ValueChanged function! Race Condition Possible!
            int lleapResistance = (int)ConvertToLLEAPAirwayResistance(ASLParameterManager.GetDouble("(lung_model)", "r_trachea_in"));
            OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
            airwayLungResistanceLeftPercent.Value = lleapResistance;
            OmitNext("airwayLungResistanceRightPercent_ValueChanged");
            airwayLungResistanceRightPercent.Value = lleapResistance;

        }
        /// <summary>
        /// Per-lung resistance reaches the manikin only in two-compartment mode. In one-compartment
        /// mode the trachea value drives both sides instead.
        /// </summary>
        private void r_left_in_ValueChanged(object sender, EventArgs args)
        {
            if (!oneCompartment)
            {
                double Resistance = ASLParameterManager.GetDouble("(lung_model)", "r_left_in");
                OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
                airwayLungResistanceLeftPercent.Value = ConvertToLLEAPLungResistance(Resistance);
            }
        }
        /// <summary>
        /// Right-side counterpart of r_left_in_ValueChanged, also limited to two-compartment mode.
        /// </summary>
        private void r_right_in_ValueChanged(object sender, EventArgs args)
        {
            if (!oneCompartment)
            {
                double Resistance = ASLParameterManager.GetDouble("(lung_model)", "r_right_in");
                OmitNext("airwayLungResistanceRightPercent_ValueChanged");
                airwayLungResistanceRightPercent.Value = ConvertToLLEAPLungResistance(Resistance);
            }
        }
        /// <summary>
        /// Attached to both ASL compliance variables. In one-compartment mode only the left value
        /// is used. In two-compartment mode the manikin gets the mean, for example 100 and 60 give
        /// 80, which is then clamped and converted.
        /// </summary>
        private void c_ValueChanged(object sender, EventArgs args)
        {
            if (oneCompartment) //always equal 
            { 
                OmitNext("lungCompliancePercent_ValueChanged");
                double Compliance = ASLParameterManager.GetDouble("(lung_model)", "c_left_s0_a1");
                lungCompliancePercent.Value = ConvertToLLEAPLungCompliance(Compliance);
            }
            else
            {
                OmitNext("lungCompliancePercent_ValueChanged");
                double leftCompliance = ASLParameterManager.GetDouble("(lung_model)", "c_left_s0_a1");
                OmitNext("lungCompliancePercent_ValueChanged");
                double rightCompliance = ASLParameterManager.GetDouble("(lung_model)", "c_right_s0_a1");
                lungCompliancePercent.Value = ConvertToLLEAPLungCompliance((leftCompliance + rightCompliance) / 2);
            }
        }
        /// <summary>
        /// ASL-to-manikin for the rate. The manikin shows 0 whenever the ASL pressure is 0,
        /// whatever breathing_rate holds, which matches the passive-patient rule in
        /// breathsPerMinute_ValueChanged.
        /// </summary>
        private void breathing_rate_ValueChanged(object sender, EventArgs args)
        {
            OmitNext("breathsPerMinute_ValueChanged");
            if(ASLParameterManager.GetDouble("(spont_breath)", "spont_insp_pressure") == 0)
            {
                breathsPerMinute.Value = 0;
            }
            else
            {
                breathsPerMinute.Value = ASLParameterManager.GetInt("(spont_breath)", "breathing_rate");

            }
        }

        /// <summary>
        /// Both resistance writes are preceded by OmitNext, so the zeroed LLEAP values are not sent
        /// back to ASL as resistances.
        /// </summary>
        private void compartment_ValueChanged(object sender, EventArgs e)
        {
            OmitNext("airwayLungResistanceLeftPercent_ValueChanged");
            airwayLungResistanceLeftPercent.Value = 0;
            OmitNext("airwayLungResistanceRightPercent_ValueChanged");
            airwayLungResistanceRightPercent.Value = 0;
            // The mode flag is read from ASL only here. From this point on, every handler that
            // branches on oneCompartment uses the new path.
            oneCompartment = ASLParameterManager.GetBool("(lung_model)", "one_compartment");
        }
        /// <summary>
        /// Refreshed from ASL on each change, and decides whether the handlers also write the _out
        /// resistances.
        /// </summary>
        private void inEqOut_ValueChanged(object sender, EventArgs e)
        {
            inEqOut = ASLParameterManager.GetBool("(lung_model)", "in_equal_out_parameters");
        }
        #endregion
        #region converters
        /// <summary>
        /// Inverts the linear map used by ConvertToLLEAPLungResistance and rounds to a whole
        /// number. There is no clamping here, so percentages outside the manikin range map past the
        /// ASL limits used by that reverse converter.
        /// </summary>
        public static double ConvertToASLLungResistance(double LLEAPResistance)//frontend to asl
        {
            return Math.Round((LLEAPResistance - ConversionConstants.B_R_LEFT_RIGHT) / ConversionConstants.M_R_LEFT_RIGHT);
        }
        /// <summary>
        /// Inverts the trachea line used by ConvertToLLEAPAirwayResistance, then rounds. On a round
        /// trip, a manikin 33 maps here and back near 33, and the snap step returns exactly 33.
        /// </summary>
        public static double ConvertToASLAirwayResistance(double LLEAPResistance)//frontend to asl
        {
            return Math.Round((LLEAPResistance - ConversionConstants.B_R_TRACHEA) / ConversionConstants.M_R_TRACHEA);
        }
        /// <summary>
        /// Inverts ConvertToLLEAPLungCompliance without its clamp or rounding. If LLEAPCompliance
        /// equals B_C, the double division gives infinity rather than throwing.
        /// </summary>
        public static double ConvertToASLLungCompliance(double LLEAPCompliance)//frontend to asl
        {
            return (4444.444444444444 / (LLEAPCompliance - ConversionConstants.B_C));
        }
        /// <summary>
        /// A straight line in the obstruction percent, with no clamping at either end.
        /// </summary>
        public static double ConvertObstructionToASLResistance(double Obstruction)
        {
            return ConversionConstants.M_OR * Obstruction + ConversionConstants.B_OR;
        }
        /// <summary>
        /// 0 gives 40, 50 gives 2000 / 27.5 ≈ 72.73, and 100 gives 2000 / 5 = 400. The
        /// denominator is ConversionConstants' M_OC line, 50 onto 5, and reaches zero near 111.1.
        /// </summary>
        public static double ConvertObstructionToASLCompliance(double Obstruction)
        {
            return 2000 / (ConversionConstants.M_OC * Obstruction + ConversionConstants.B_OC);
        }
        public static double ConvertToLLEAPAirwayResistance(double ASLResistance)//asl to frontend
        {
            // Clamping first keeps the scaled value inside the line segment between the two ASL
            // limits, whatever ASL reports.
            if (ASLResistance < ConversionConstants.ASL_ZERO_AIRWAY_RESISTANCE)
                ASLResistance = ConversionConstants.ASL_ZERO_AIRWAY_RESISTANCE;
            else if (ASLResistance > ConversionConstants.ASL_FULL_AIRWAY_RESISTANCE)
                ASLResistance = ConversionConstants.ASL_FULL_AIRWAY_RESISTANCE;
            double scaledResistance = ConversionConstants.M_R_TRACHEA * ASLResistance + ConversionConstants.B_R_TRACHEA;//amount of difference between ASL resistance and allowed LLEAP resistance values
            double[] distances = new double[4];

            double[] LegalLLEAPValues = { 0, 33, 67, 100 }; //only allowed LLEAP values
            for (int index = 0; index < LegalLLEAPValues.Length; index++)
            {
                distances[index] = Math.Abs(scaledResistance - LegalLLEAPValues[index]);
            }
            // Array.IndexOf returns the first minimum, so ties go to the lower legal value. For
            // example, scaled 50 gives distances 50, 17, 17, 50 and picks 33, while scaled 16.5
            // ties between 0 and 33 and picks 0.
            return LegalLLEAPValues[Array.IndexOf(distances, distances.Min())];//index of minimum value in legal LLEAP values
        }
        public static int ConvertToLLEAPLungCompliance(double ASLCompliance)//asl to frontend
        {
            // The clamp keeps the division finite and bounds the result. 4444.44 / 40 is about
            // 111.11 and 4444.44 / 400 is about 11.11, so the two clamp ends are exactly 100 apart
            // before B_C is added.
            if (ASLCompliance < 40)
                ASLCompliance = 40;
            else if (ASLCompliance > 400)
                ASLCompliance = 400;

            return (int)Math.Round((4444.444444444444 / ASLCompliance + ConversionConstants.B_C));
        }
        public static int ConvertToLLEAPLungResistance(double ASLResistance) //asl to frontend
        {
            // Clamps to the ASL lung-resistance limits, then maps linearly and rounds to the
            // nearest whole percent. Unlike the airway converter, it does not snap to four levels.
            if (ASLResistance < ConversionConstants.ASL_ZERO_LUNG_RESISTANCE)
                ASLResistance = ConversionConstants.ASL_ZERO_LUNG_RESISTANCE;
            else if (ASLResistance > ConversionConstants.ASL_FULL_LUNG_RESISTANCE)
                ASLResistance = ConversionConstants.ASL_FULL_LUNG_RESISTANCE;
            return (int)Math.Round(ConversionConstants.M_R_LEFT_RIGHT * ASLResistance + ConversionConstants.B_R_LEFT_RIGHT);
        }
        #endregion
    }
}

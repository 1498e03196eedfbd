/*
 * Applies parameter commands from a pipe client to the local device's simplified lung model and
 * relays parameter changes back to that client. ExecuteCommands works on tab-split tokens.
 * Subscribe and unsubscribe attach or detach SendParameter on VariableData events. Set and
 * beginset store each name/value pair through ASLParameterManager and copy it onto the model, and
 * endset decides whether to push the model with UpdateLungModel. The decision of which command
 * triggers that push uses batch-tracking state held in static fields of ASLConnector (beginSet,
 * prevCommandCount, endSetCounter, firstCommand, secondCommand), so every handler instance and
 * thread shares it. Between BeginSet and EndSet, outgoing changes are bundled per module instead
 * of sent one at a time.
 */
using System;
using System.Collections.Generic;
using ASLFileHandler;

namespace ASLConnector.CommandHandler
{
    public class ParameterHandler : SpecificCommandHandler
    {
        /// <summary>
        /// Maps module name to variable name to latest value. It exists only between BeginSet and
        /// EndSet and is null otherwise; SendParameter writes into it while more_to_set is true.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> to_send_modules;
        /// <summary>
        /// True while bundling. SendParameter indexes to_send_modules whenever this is set, so it
        /// must only become true together with a fresh dictionary, as BeginSet does.
        /// </summary>
        private bool more_to_set = false;
        private readonly int thread_id;
        /// <summary>
        /// Static, so shared by every ParameterHandler instance; only the first EndRead after a
        /// BeginRead calls UpdateVR3, even when several handlers are subscribed.
        /// </summary>
        private static bool vr3_uploaded = false;
        const string _header = "Parameter:";

        /// <summary>
        /// Set when a rate or inspiratory pressure of zero puts the model into a passive state.
        /// Later commands read it to decide whether the saved effort or the stored breathing rate
        /// should come back, and it stops a second passive value from replacing the saved effort.
        /// </summary>
        private bool wasPassive = false;

        public override string Header
        {
            get { return _header; }
        }

        /// <summary>
        /// Effort saved before apneaon or a passive breathing_rate zeroes it; a later
        /// breathing_rate of 3 or more restores it while wasPassive is set.
        /// </summary>
        public double prevEffort { get; private set; }
        public double prevRate { get; private set; }
        public bool wasZero { get; private set; }
        private IngMar.Isl.LungModel? tempModel = null;
        /// <summary>
        /// Marks a pending structural change (compartment layout, in/out flag, resistances, left
        /// compliance) that still needs UpdateLungModel. It survives across commands until a set or
        /// endset batch completes and pushes the model.
        /// </summary>
        private bool runUpdateLungModel = false;

        /// <summary>
        /// Keeps the model's rate at 0 while the stored spontaneous inspiratory pressure is 0, and
        /// otherwise copies the stored breathing_rate back; unlike inspPressure_ValueChanged it
        /// restores on every call, not only after a passive period.
        /// </summary>
        private void breathing_rate_ValueChanged(object? sender, EventArgs args)
        {
            if (ASLParameterManager.GetDouble("(spont_breath)", "spont_insp_pressure") == 0)
            {
                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate = 0;
                MainHandler.ASLLogger.Log("XXX DEBUG", "Set rate to 0 based on insp pressure", null, false);
            }
            else
            {
                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate = ASLParameterManager.GetInt("(spont_breath)", "breathing_rate");
                MainHandler.ASLLogger.Log("XXX DEBUG", "Restored rate based on insp pressure", null, false);
            }
        }

        /// <summary>
        /// Zeroes the rate whenever the pressure is 0, but restores the stored breathing_rate only
        /// if this handler had zeroed it, so a nonzero pressure change leaves an active rate
        /// untouched.
        /// </summary>
        private void inspPressure_ValueChanged(object? sender, EventArgs e)
        {
            if (ASLParameterManager.GetDouble("(spont_breath)", "spont_insp_pressure") == 0)
            {
                wasPassive = true;
                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate = 0;
                MainHandler.ASLLogger.Log("XXX DEBUG", "Set rate to 0 based on insp pressure 2", null, false);
            }
            else
            {
                if (wasPassive)
                {
                    ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate = ASLParameterManager.GetInt("(spont_breath)", "breathing_rate");
                    wasPassive = false;
                    MainHandler.ASLLogger.Log("XXX DEBUG", "Restored rate based on insp pressure 2", null, false);
                }
            }
        }
        private bool oneCompartment = true;
        private bool inEqOut = true;
        
        private void compartment_ValueChanged(object? sender, EventArgs e)
        {
            oneCompartment = ASLParameterManager.GetBool("(lung_model)", "one_compartment");
        }
        private void inEqOut_ValueChanged(object? sender, EventArgs e)
        {
            inEqOut = ASLParameterManager.GetBool("(lung_model)", "in_equal_out_parameters");
        }
        /// <summary>
        /// EndSet runs before the one-time UpdateVR3, so the bundled values are sent to the client
        /// before the stored parameters are refreshed.
        /// </summary>
        private void VR3Handler_EndRead(object? sender, EventArgs e)
        {
            EndSet();
            if (!vr3_uploaded)
            {
                vr3_uploaded = true;
                ASLParameterManager.UpdateVR3();
            }
        }

        private void VR3Handler_BeginRead(object? sender, EventArgs e)
        {
            // Clearing the shared flag lets the EndRead that follows upload again; bundling then
            // starts for this instance.
            vr3_uploaded = false;
            BeginSet();
        }

        public ParameterHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
        {
            thread_id = ThreadID;
            // Every instance hooks the VR3 begin and end reads, so each client gets its own
            // bundled reply while vr3_uploaded keeps UpdateVR3 to one call per read.
            ASLParameterManager.VR3Handler.BeginRead += VR3Handler_BeginRead;
            ASLParameterManager.VR3Handler.EndRead += VR3Handler_EndRead;
            ASLParameterManager.GetVariable("(spont_breath)", "breathing_rate").SendEvent -= breathing_rate_ValueChanged;
            ASLParameterManager.GetVariable("(lung_model)", "one_compartment").SendEvent -= compartment_ValueChanged;
            ASLParameterManager.GetVariable("(lung_model)", "in_equal_out_parameters").SendEvent -= inEqOut_ValueChanged;
            ASLParameterManager.GetVariable("(spont_breath)", "spont_insp_pressure").SendEvent -= inspPressure_ValueChanged;
        }

        public override void ExecuteCommands(string[] Commands)
        {
            // Every later branch reads Commands[0], so empty or null input is dropped here.
            if (Commands == null || Commands.Length == 0)
                return;

            // Batch tracking only runs while connected or simulating. When no batch is open
            // (beginSet empty), the token count of the incoming command picks a label. For
            // example, a 4-token command set, (lung_model), r_left_in, 5 stores beginSet set and
            // firstCommand r_left_in. The checks are separate ifs, so once one fills beginSet the
            // later empty-label checks are skipped.
            if (ASLConnector.State is (byte)ASLConnector.StateEnum.CONNECTED or (byte)ASLConnector.StateEnum.SIMULATING) // when a scenario is runnign or the state is T-Pose/Base Pose
            {
                if (string.IsNullOrEmpty(ASLConnector.beginSet) && Commands.Length == 99)
                    ASLConnector.beginSet = Commands[0];
                if (string.IsNullOrEmpty(ASLConnector.beginSet) && Commands.Length == 4)
                {
                    ASLConnector.beginSet = Commands[0];
                    if (Commands[2] == "r_left_in")
                        ASLConnector.firstCommand = "r_left_in";
                }
                if (string.IsNullOrEmpty(ASLConnector.beginSet) && Commands.Length == 7)
                {
                    ASLConnector.beginSet = Commands[0];
                    ASLConnector.prevCommandCount = Commands.Length;
                }
                if (string.IsNullOrEmpty(ASLConnector.beginSet) && Commands.Length == 25)
                {
                    // A 25-token command opens a custom batch whose label is custom plus the
                    // command word, e.g. custombeginset.
                    ASLConnector.beginSet = "custom" + Commands[0];
                    ASLConnector.prevCommandCount = Commands.Length;
                }

                // Inside a custom batch the count follows each new command until a 15-token
                // command arrives. From then on it stays 15, which is the value endset tests for
                // custombeginset.
                if (ASLConnector.beginSet == "custombeginset" && ASLConnector.prevCommandCount != 15)
                    ASLConnector.prevCommandCount = Commands.Length;

                // Five tokens hold one name/value pair plus an unread last token; a lone
                // in_equal_out_parameters or one_compartment toggle gets its own label so endset
                // can finish it after two endsets.
                if (string.IsNullOrEmpty(ASLConnector.beginSet) && Commands.Length == 5 && Commands[2] == "in_equal_out_parameters")
                {
                    ASLConnector.beginSet = "inequaloutbeginset";
                    ASLConnector.prevCommandCount = Commands.Length;
                }
                if (string.IsNullOrEmpty(ASLConnector.beginSet) && Commands.Length == 5 && Commands[2] == "one_compartment")
                {
                    ASLConnector.beginSet = "one_compartmentbeginset";
                    ASLConnector.prevCommandCount = Commands.Length;
                }
                // A 13-token command opens a slider batch. If that batch starts with c_left_s0_a1,
                // endset waits for a specific endset count.
                if (string.IsNullOrEmpty(ASLConnector.beginSet) && Commands.Length == 13)
                {
                    ASLConnector.beginSet = "sliderbeginset";
                    if (Commands[2] == "c_left_s0_a1")
                        ASLConnector.firstCommand = "c_left_s0_a1";
                    ASLConnector.prevCommandCount = Commands.Length;
                }
                // A 4-token command arriving after such a 13-token c_left_s0_a1 batch sets
                // secondCommand to 6, which moves the push in endset from the second endset to the
                // sixth.
                if (!string.IsNullOrEmpty(ASLConnector.beginSet) && ASLConnector.beginSet == "sliderbeginset" 
                     && ASLConnector.firstCommand == "c_left_s0_a1" && ASLConnector.prevCommandCount == 13 
                     && Commands.Length == 4)
                        ASLConnector.secondCommand = "6";
            }

            switch (Commands[0])
            {
                case "subscribe":
                    // Tokens from index 2 up to the second-to-last name variables in module
                    // Commands[1], and the last token is never read. Each variable found gets
                    // SendParameter attached plus an immediate reply of module, name, value, type
                    // and unit, tab-separated with a trailing tab. Missing variables are logged
                    // and skipped.
                    for (int i = 2; i < Commands.Length - 1; i++)
                    {
                        VariableData? v_data = ASLParameterManager.GetVariable(Commands[1], Commands[i]);
                        if (v_data == null)
                        {
                            MainHandler.ASLLogger.Log("ParameterHandler", "Variable: " + Commands[i] + " or Module " + Commands[1] + "was not found! Subscription failed!", null, false);
                            continue;
                        }
                        v_data.SendEvent += SendParameter;

                        // Spontaneous-breathing variables also feed MainHandler.Effort.
                        if (Commands[1] == "(spont_breath)")
                            v_data.SendEvent += MainHandler.Effort.UpdateData;

                        OnSend(new PipeConnector.DataEventArgs(Commands[1] + "\t" + Commands[i] + "\t" + v_data.Value + "\t" + v_data.Type + "\t" + v_data.Unit + "\t"));
                        MainHandler.ASLLogger.Log("ParameterHandler", "Client on thread [" + thread_id.ToString() + "] subscribed to variable: " + Commands[i] + " from module " + Commands[1], null, false);
                    }
                    break;
                case "unsubscribe":
                    // Uses the same token range as subscribe and detaches SendParameter from each
                    // listed variable.
                    for (int i = 2; i < Commands.Length - 1; i++)
                    {
                        VariableData? v_data = ASLParameterManager.GetVariable(Commands[1], Commands[i]);
                        if (v_data == null)
                        {
                            MainHandler.ASLLogger.Log("ParameterHandler", "Variable: " + Commands[i] + " or Module " + Commands[1] + "was not found! Unsubscription failed!", null, false);
                            continue;
                        }
                        v_data.SendEvent -= (SendParameter);
                        MainHandler.ASLLogger.Log("ParameterHandler", "Client on thread [" + thread_id.ToString() + "] unsubscribed to variable: " + Commands[i] + " from module " + Commands[1], null, false);
                    }
                    break;
                case "apneaon":
                    // Saves effort and rate, then zeroes only the effort and pushes the model at
                    // once. The rate is left as it is, and wasPassive is not set.
                    prevEffort = ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.Effort;
                    prevRate = ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate;
                    ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.Effort = 0;
                    ASLConnector.localDevice.UpdateLungModel();
                    break;
                case "set":
                case "beginset":
                    // A module name is required before any pairs can be read.
                    if (Commands.Length < 2)
                        break;
                    if (tempModel == null)
                        tempModel = ASLConnector.localDevice.iModel;
                    bool gotSlider = false;
                    bool updateModel = false;

                    string module = Commands[1].ToLower();
                    // Pairs start at index 2, with the name at i and the value at i+1. For 7
                    // tokens, i takes 2 and 4, so tokens 2 to 5 are read and token 6 is not.
                    for (int i = 2; i <= Commands.Length - 2; i += 2)
                    {
                        string variable = Commands[i].ToLower();
                        bool isBool = false;
                        bool boolValue = false;

                        // Only these four spellings count as booleans, and for them the numeric
                        // values stay 0.
                        if (Commands[i + 1] == "True" || Commands[i + 1] == "False" || Commands[i + 1] == "true" || Commands[i + 1] == "false")
                        {
                            isBool = true;
                            boolValue = bool.Parse(Commands[i + 1]);
                        }

                        // The integer form is the text before the first dot, so 12.7 gives 12. A
                        // value starting with a dot, such as .5, gives charLocation 0 and keeps
                        // the whole text; the int parse then fails and the pair is skipped.
                        string valueText = Commands[i + 1];
                        int charLocation = valueText.IndexOf('.');
                        string cleanString = "";
                        if (charLocation > 0)
                        {
                            cleanString = valueText.Substring(0, charLocation);
                        }
                        else
                        {
                            cleanString = Commands[i + 1];
                        }

                        float floatValue = 0;
                        double doubleValue = 0;
                        int intValue = 0;
                        // A non-boolean value must parse as float, as double and, after the
                        // truncation above, as int. Otherwise it is logged and neither stored nor
                        // applied.
                        if (!isBool && (!float.TryParse(valueText, out floatValue) || !double.TryParse(valueText, out doubleValue) || !int.TryParse(cleanString, out intValue)))
                        {
                            MainHandler.ASLLogger.Log("ParameterHandler", "Value " + valueText + " for variable " + Commands[i] + " could not be parsed!", null, false);
                            continue;
                        }

                        // The raw text is stored before the switch, so any adjustment below, such
                        // as the rate clamp, changes only the model and not the stored parameter.
                        // Unknown variable names are still stored, just not applied.
                        ASLParameterManager.Set(module, variable, Commands[i + 1], false);
                        switch (variable)
                        {
                            case "one_compartment":
                                // Structural changes only mark runUpdateLungModel; the push waits
                                // for the batch rules after the loop or for endset.
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.OneCompartment = boolValue;
                                runUpdateLungModel = true;
                                break;
                            case "in_equal_out_parameters":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.InEqualsOut = boolValue;
                                runUpdateLungModel = true;
                                break;
                            case "r_trachea_in":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.ResistanceIn = floatValue;
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RTracheaIn = floatValue;
                                runUpdateLungModel = true;
                                break;
                            case "r_trachea_out":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.ResistanceOut = floatValue;
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RTracheaOut = floatValue;
                                runUpdateLungModel = true;
                                break;
                            case "r_left_in":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RLeftIn = floatValue;
                                runUpdateLungModel = true;
                                break;
                            case "r_left_out":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RLeftOut = floatValue;
                                runUpdateLungModel = true;
                                break;
                            case "r_right_in":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RRightIn = floatValue;
                                runUpdateLungModel = true;
                                break;
                            case "r_right_out":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RRightOut = floatValue;
                                runUpdateLungModel = true;
                                break;
                            case "c_left_s0_a1":
                                // The slider value is inverted into compliance, so 50 gives 1000 /
                                // 50 = 20.
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.ComplianceLeft = 1000 / doubleValue;
                                runUpdateLungModel = true;
                                break;
                            case "c_right_s0_a1":
                                // This marks gotSlider rather than runUpdateLungModel, so it
                                // follows the slider push rule after the loop.
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.ComplianceRight = 1000 / doubleValue;
                                gotSlider = true;
                                break;
                            case "breathing_rate":
                                // Below 1 the model goes passive and the effort is zeroed. From 1
                                // up to but not including 3 the model rate is raised to 3, so 2
                                // becomes 3; a value in this range does not end a passive period.
                                // At 3 or more, a passive period ends by restoring the saved
                                // effort. Any rate forces a model push.
                                prevRate = ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate;
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate = doubleValue;
                                if (doubleValue < 1)
                                {  // set spont effort to zero; a second passive rate keeps the effort saved by the first
                                    if (!wasPassive)
                                        prevEffort = ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.Effort;
                                    ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.Effort = 0;
                                    wasPassive = true;
                                }
                                else if (doubleValue > 0 && doubleValue < 3) {
                                    doubleValue = 3;
                                    ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate = doubleValue;
                                }

                                else if (wasPassive) {
                                    ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.Effort = prevEffort;
                                    wasPassive = false;
                                }
                                updateModel = true;
                                gotSlider = true;
                                break;
                            case "spont_insp_pressure":
                                // Only a positive current effort is saved, so sending 0 twice
                                // keeps the last real effort. A value below 1 also records the
                                // current nonzero rate in prevRate.
                                if (ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.Effort > 0) {
                                    prevEffort = ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.Effort;
                                }
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.Effort = doubleValue;
                                if (doubleValue < 1 && ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate > 0)
                                {
                                    prevRate = ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.RespiratoryRate;
                                }
                                MainHandler.ASLLogger.Log("INSP PRESSURE", $"GOT PARAM {variable} WITH VALUE {doubleValue}", null, false);
                                updateModel = true;
                                gotSlider = true;
                                break;
                            case "spont_exp_pressure":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.ExpPressure = doubleValue;
                                gotSlider = true;
                                break;
                            case "insp_rise":
                                // The timing values are narrowed to a byte from the truncated
                                // integer text.
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.InspRise = (byte)intValue;
                                gotSlider = true;
                                break;
                            case "insp_release":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.InspRelease = (byte)intValue;
                                gotSlider = true;
                                break;
                            case "insp_hold":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.InspHold = (byte)intValue;
                                gotSlider = true;
                                break;
                            case "exp_rise":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.ExpRise = (byte)intValue;
                                gotSlider = true;
                                break;
                            case "exp_release":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.ExpRelease = (byte)intValue;
                                gotSlider = true;
                                break;
                            case "exp_hold":
                                ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.ExpHold = (byte)intValue;
                                gotSlider = true;
                                break;
                            default:
                                break;
                        }
                    }
                    // Update the model
                    if (updateModel || (gotSlider && ASLConnector.firstCommand != "r_left_in" 
                        && ASLConnector.firstCommand != "c_left_s0_a1" &&  (Commands.Length == 4 || (Commands.Length == 7 && ASLConnector.beginSet == "beginset")))) 
                    {
                        // Reached for any rate or pressure change. Slider-only changes also reach
                        // it when the batch did not start with r_left_in or c_left_s0_a1 and the
                        // command had 4 tokens, or 7 tokens in a beginset batch. Clearing
                        // gotSlider lets the next block run on this same command.
                        gotSlider = false;
                        // The | on two bools gives the same result as ||. UpdateLungModel runs
                        // unless a structural change is pending without any rate or pressure
                        // change; in that case only ASLParameterManager.EndSet runs and the
                        // structural flag waits for a later push.
                        if (!runUpdateLungModel | updateModel) {
                            updateModel = false;
                            runUpdateLungModel = false;
                            ASLConnector.localDevice.UpdateLungModel();
                            ASLConnector.beginSet = "";
                        }
                        ASLParameterManager.EndSet();
                    }
                    // Completes a plain set batch that has a pending structural change once a
                    // command with the layout's expected token count arrives. That count is 7 in
                    // one-compartment mode, 4 in two-compartment mode, or 4 in one-compartment
                    // mode with separate in/out values.
                    if (!gotSlider && ASLConnector.firstCommand != "r_left_in" && ASLConnector.firstCommand != "c_left_s0_a1") {
                        if (ASLConnector.beginSet == "set" && runUpdateLungModel && ((ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.OneCompartment && Commands.Length == 7) ||
                            (!ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.OneCompartment && Commands.Length == 4) ||
                            (ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.OneCompartment && !ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.InEqualsOut
                            && Commands.Length == 4)))
                        {
                            runUpdateLungModel = false;
                            ASLConnector.localDevice.UpdateLungModel();
                            ASLConnector.beginSet = "";
                            ASLParameterManager.EndSet();
                        }
                    }
                    
                    break;
                case "endset":
                    if (tempModel == null)
                        tempModel = ASLConnector.localDevice.iModel;


                    MainHandler.ASLLogger.Log("ParameterHandler", "Client on thread [" + thread_id.ToString() + "] announced the end of a parameter setting period. Uploaded all changes.", null, false);
                    MainHandler.ASLLogger.Log("ParameterHandler", "Sending temp model to device.", null, false);

                    if (ASLConnector.State == (byte)ASLConnector.StateEnum.CONNECTED || ASLConnector.State == (byte)ASLConnector.StateEnum.SIMULATING) // when a scenario is running or if the state is baseline/tpose
                    {
                        // Check the text box boolean configurations stuff to make sure the changes send to the device properly
                        if (ASLConnector.beginSet == "beginset" || ASLConnector.beginSet == "set" || ASLConnector.beginSet == "inequaloutbeginset" || ASLConnector.beginSet == "one_compartmentbeginset" || ASLConnector.beginSet == "sliderbeginset")
                        {
                            // Endsets are counted only for these labels; custombeginset is not
                            // counted and finishes on its command count of 15 instead.
                            ASLConnector.endSetCounter++;
                        }
                        // A batch finishes when its endset count or command count matches.
                        // Examples: beginset after 3 endsets, set after 4, a lone in/out or
                        // compartment toggle after 2 whatever the current flag is, and a slider
                        // batch after 2, or after 6 when secondCommand is 6.
                        if ((ASLConnector.beginSet == "beginset" && ASLConnector.endSetCounter == 3)
                            || (ASLConnector.beginSet == "set" && ASLConnector.endSetCounter == 4)
                            || (ASLConnector.beginSet == "beginset" && ASLConnector.prevCommandCount == 7)
                            || (ASLConnector.beginSet == "custombeginset" && ASLConnector.prevCommandCount == 15)
                            || (!ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.InEqualsOut && ASLConnector.beginSet == "inequaloutbeginset" && ASLConnector.prevCommandCount == 5 && ASLConnector.endSetCounter == 2)
                            || (ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.InEqualsOut && ASLConnector.beginSet == "inequaloutbeginset" && ASLConnector.prevCommandCount == 5 && ASLConnector.endSetCounter == 2)
                            || (!ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.OneCompartment && ASLConnector.beginSet == "one_compartmentbeginset" && ASLConnector.prevCommandCount == 5 && ASLConnector.endSetCounter == 2)
                            || (ASLConnector.localDevice.CurrentModel.SimplifiedLungModel.OneCompartment && ASLConnector.beginSet == "one_compartmentbeginset" && ASLConnector.prevCommandCount == 5 && ASLConnector.endSetCounter == 2)
                            || (ASLConnector.beginSet == "sliderbeginset" && ASLConnector.endSetCounter == 2 && ASLConnector.prevCommandCount == 13 && ASLConnector.firstCommand == "c_left_s0_a1" && string.IsNullOrEmpty(ASLConnector.secondCommand))
                            || (ASLConnector.beginSet == "sliderbeginset" && ASLConnector.endSetCounter == 6 && ASLConnector.prevCommandCount == 13 && ASLConnector.firstCommand == "c_left_s0_a1" && ASLConnector.secondCommand == "6"))
                        {
                            // The model is pushed only when a structural change is pending or the
                            // slider case matched; otherwise the batch state is left as it is.
                            if (runUpdateLungModel || (ASLConnector.beginSet == "sliderbeginset" && ASLConnector.endSetCounter == 2 && ASLConnector.prevCommandCount == 13 && ASLConnector.firstCommand == "c_left_s0_a1" && string.IsNullOrEmpty(ASLConnector.secondCommand))
                                || (ASLConnector.beginSet == "sliderbeginset" && ASLConnector.endSetCounter == 6 && ASLConnector.prevCommandCount == 13 && ASLConnector.firstCommand == "c_left_s0_a1" && ASLConnector.secondCommand == "6"))
                            {
                                runUpdateLungModel = false;
                                ASLConnector.localDevice.UpdateLungModel();
                                // Resetting all five shared fields lets the next command open a
                                // new batch.
                                ASLConnector.beginSet = "";
                                ASLConnector.endSetCounter = 0;
                                ASLConnector.prevCommandCount = 0;
                                ASLConnector.firstCommand = string.Empty;
                                ASLConnector.secondCommand = string.Empty;

                            }
                        }
                    }
                    // ASLParameterManager.EndSet runs on every endset, in any state and whether or
                    // not the model was pushed.
                    ASLParameterManager.EndSet();
                    break;
                case "endsimulation":
                    break;
                default:
                    break;
            }

            
        }

        #region BeginEndSet

        public void BeginSet()
        {
            // Starts a fresh bundle and drops anything collected by an earlier BeginSet that never
            // reached EndSet.
            to_send_modules = new Dictionary<string, Dictionary<string, string>>();
            more_to_set = true;
        }

        public void EndSet()
        {
            // With no pending bundle EndSet sends nothing, so a second call in a row has no
            // effect.
            if (to_send_modules != null)
            {
                foreach (KeyValuePair<string, Dictionary<string, string>> module in to_send_modules) // for every module in module dictionary
                {
                    // Sends one message per module. For example, module (lung_model) holding
                    // r_left_in 5 and r_left_out 6 produces (lung_model), r_left_in, 5,
                    // r_left_out, 6, each followed by a tab.
                    string fullCommand = module.Key + "\t"; // add \t to module
                    foreach (KeyValuePair<string, string> command in module.Value) // for every command in command dictionary renamed command
                        fullCommand += command.Key + "\t" + command.Value + "\t"; // add command and command values to string
                    OnSend(new PipeConnector.DataEventArgs(fullCommand)); // send data
                }
                to_send_modules = null;
                more_to_set = false;
            }
        }
        #endregion

        private void SendParameter(object? sender, EventArgs e)
        {
            // Raised by a subscribed VariableData, which passes itself as the sender.
            VariableData? v_data = sender as VariableData;

            // While bundling, only the latest value per module and variable is kept. Outside a
            // bundle each change goes out at once as module, variable and value separated by tabs,
            // without the trailing tab that bundles and subscribe replies carry.
            if (more_to_set) // if you need to bundle everything up
            {
                //try to add variable to module, if the variable already exists, override it
                if (!to_send_modules.ContainsKey(v_data.Module))
                    to_send_modules.Add(v_data.Module, new Dictionary<string, string>());
                if (to_send_modules[v_data.Module].ContainsKey(v_data.Variable))
                    to_send_modules[v_data.Module][v_data.Variable] = v_data.Value;
                else
                    to_send_modules[v_data.Module].Add(v_data.Variable, v_data.Value);
            }
            else // if not just send data
                OnSend(new PipeConnector.DataEventArgs(v_data.Module + "\t" + v_data.Variable + "\t" + v_data.Value));
        }
    }
}

/*
 * Keeps the connector's settings in static fields that every caller shares. Read must run before
 * any getter returns useful values; until then the numbers are 0, the flags are false and both
 * NumericValues references are null. The enums define the column order of the data arrays, and
 * each count constant equals the number of members of its enum. ReadParameters builds a
 * VR3ConfigHandler from the VR3Variables section of the classic configuration file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace ASLConnector
{
    /// <summary>
    /// Read takes values from the configuration MainHandler builds: the JSON file, with the stored
    /// appSettings over it. The property setters write each change to the executable's appSettings
    /// through UpdateValue.
    /// </summary>
    public static class Settings
    {
        #region Private Attributes
        #region Values
        /// <summary>
        /// These fields are written either by Read, which does not call UpdateValue, or by the
        /// property setters, which save each change.
        /// </summary>
        private static UInt16 _displayRate;
        private static UInt16 _samplingRate;

        private static Byte _windowLength;

        /// <summary>
        /// Read replaces both NumericValues objects with new ones each time it runs; before the
        /// first Read they are null.
        /// </summary>
        private static NumericValues _continuousDataInfo;
        private static NumericValues _breathByBreathDataInfo;

        /// <summary>
        /// Read sets _flowThreshold to the fixed value 10 rather than reading it from
        /// configuration, while _flowFIFOSize is parsed from the FlowFIFOSize key.
        /// </summary>
        private static Double _flowThreshold;
        private static Double _flowFIFOSize;

        /// <summary>
        /// Holds the numeric value of a ConditionsEnum member, for example 1 for STPD.
        /// </summary>
        private static UInt16 _conditions;

        private static Boolean _manikinPresent;

        private static  Boolean _showAllWaveforms;
        #endregion

        #region Events
        // wave form toggle event
        public static event EventHandler WaveformToggleChange;
        #endregion
        #endregion


        #region Public Attributes
        /// <summary>Amount of Raw Values sent</summary>
        public const Byte RawValues = 14;
        /// <summary>Amount of Processed Values sent</summary>
        public const Byte ProcessedValues = 17;
        /// <summary>Amount of Breath By Breath Values sent</summary>
        public const Byte BreathByBreathValues = 11;
        /// <summary>Amount of Parameter Values sent</summary>
        public const Byte ParameterValues = 5;
        /// <summary>Amount of Raw Analog Values sent</summary>
        public const Byte RawAnalogValues = 7;
        #endregion

        #region Events
        /// <summary>
        /// Raises WaveformToggleChange with a null sender, because the class is static; the null
        /// check skips the call when nothing is subscribed.
        /// </summary>
        static void OnWaveformToggleChange(EventArgs e)
        {
            if (WaveformToggleChange != null)
                WaveformToggleChange(null, e);
        }
        #endregion

        #region Getters/Setters
        /// <summary>Gets/Sets Sampling Rate in Hz</summary>
        /// <value>Returns Sampling Rate in Hz</value>
        public static UInt16 SamplingRate
        {
            get
            {
                return _samplingRate;
            }
            // Every assignment, even of an unchanged value, opens, edits and saves the
            // configuration file through UpdateValue.
            set {
                _samplingRate = value;
                UpdateValue("SamplingRate", value.ToString());
            }
        }
        /// <summary>Gets/Sets Display Rate in Hz</summary>
        /// <value>Returns Display Rate in Hz</value>
        public static UInt16 DisplayRate
        {
            get
            {
                return _displayRate;
            }
            set {
                _displayRate = value;
                UpdateValue("DisplayRate", value.ToString());
            }
        }
        /// <summary>Gets/Sets Window Length in s</summary>
        /// <value>Returns Window Length in s</value>
        public static Byte WindowLength
        {
            get
            {
                return _windowLength;
            }
            set {
                _windowLength = value;
                UpdateValue("WindowLenght", value.ToString());
            }
        }
        /// <summary>Gets numeric value names and units</summary>
        /// <value>Returns NumericValueHandler</value>
        public static NumericValues ContinuousDataInfo
        {
            get
            {
                return _continuousDataInfo;
            }
        }
        /// <summary>Gets numeric value names and units</summary>
        /// <value>Returns NumericValueHandler</value>
        public static NumericValues BreathByBreathDataInfo
        {
            get
            {
                return _breathByBreathDataInfo;
            }
        }
        /// <summary>Gets flow threshold</summary>
        /// <value>Returns Flow Threshold</value>
        public static Double FlowThreshold
        {
            get
            {
                return _flowThreshold;
            }
        }
        /// <summary>Gets flow FIFO size in seconds</summary>
        /// <value>Flow FIFO Size in Seconds</value>
        public static Double FlowFIFOSize
        {
            get
            {
                return _flowFIFOSize;
            }
        }
        /// <summary>Gets/Sets environmental conditions</summary>
        /// <value>Returns Environmental Conditions Enumerator</value>
        public static UInt16 Conditions
        {
            get
            {
                return _conditions;
            }
            // The value is stored as a number, so a value outside ConditionsEnum, such as 9, is
            // accepted and saved unchanged.
            set
            {
                _conditions = value;
                UpdateValue("Conditions", value.ToString());
            }
        }
        /// <summary>Gets Manikin Present</summary>
        /// <value>Returns True or False</value>
        public static Boolean ManikinPresent
        {
            get
            {
                return _manikinPresent;
            }
            set
            {
                _manikinPresent = value;
                UpdateValue("ManikinPresent", value.ToString());
            }
        }
        /// <summary>Gets/Sets Show All Waveforms</summary>
        /// <value>Returns True or False</value>
        public static Boolean ShowAllWaveforms
        {
            get
            {
                return _showAllWaveforms;
            }
            // The event fires only after the new value has been saved, so a subscriber that reads
            // the property or the file sees the new state.
            set
            {
                _showAllWaveforms = value;
                UpdateValue("ShowAllWaveforms", value.ToString());
                OnWaveformToggleChange(EventArgs.Empty);
            }
        }
        #endregion

        #region X Value Enumerators
        #region Raw Enumerator
        /// <summary>Raw Value Enumerator</summary>
        public enum RawEnum : ushort
        {
            /// <summary>
            /// Column indices of raw continuous data; the constant RawValues equals these 14
            /// members, numbered 0 to 13.
            /// </summary>
            TIME = 0,
            AIRWAYPRESSURE = 1,
            MUSCLEPRESSURE = 2,
            TRACHEALPRESSURE = 3,
            CHAMBER1VOLUME = 4,
            CHAMBER2VOLUME = 5,
            TOTALVOLUME = 6,
            CHAMBER1PRESSURE = 7,
            CHAMBER2PRESSURE = 8,
            BREATHFILENUMBER = 9,
            TIDALVOLUME = 10,
            AUX1 = 11,
            AUX2 = 12,
            OXYGENSENSOR = 13
        }
        #endregion
        #region Filtered Enumerator        
        /// <summary>Filtered Value Enumerator</summary>
        public enum FilteredEnum :  ushort
        {
            TIME = 0,
            AIRWAYPRESSURE = 1,
            MUSCLEPRESSURE = 2,
            TRACHEALPRESSURE = 3,
            CHAMBER1VOLUME = 4,
            CHAMBER2VOLUME = 5,
            TOTALVOLUME = 6,
            CHAMBER1PRESSURE = 7,
            CHAMBER2PRESSURE = 8,
            BREATHFILENUMBER = 9,
            TIDALVOLUME = 10,
            AUX1 = 11,
            AUX2 = 12,
            OXYGENSENSOR = 13,
            /// <summary>
            /// FilteredEnum repeats RawEnum's columns 0 to 13 and adds the three flow columns,
            /// giving the 17 columns counted by ProcessedValues.
            /// </summary>
            CHAMBER1FLOW = 14,
            CHAMBER2FLOW = 15,
            TOTALFLOW = 16
        }
        #endregion
        #region Breath By Breath Enumerator
        /// <summary>BreathByBreath Value Enumerator</summary>
        public enum BreathByBreathEnum : ushort
        {
            /// <summary>
            /// Indices into a breath-by-breath data array; VolumesHandler reads PEEP (3) and
            /// BASELINEVOL (10) from it.
            /// </summary>
            PIF = 0,
            PEF = 1,
            TIDALVOLUME = 2,
            PEEP = 3,
            PIP = 4,
            PEP = 5,
            BREATHRATE = 6,
            ITOERATIO = 7,
            BREATHNUMBER = 8,
            PPLAT = 9,
            BASELINEVOL = 10
        }
        #endregion
        #region Parameter Enumerator
        public enum ParameterEnum : ushort
        {
            C = 0,
            RIN = 1,
            ROUT = 2,
            BREATHRATE = 3,
            EFFORT = 4
        }
        #endregion
        #region RawAnalog Enumerator
        /// <summary>Raw Analog Enumerator</summary>
        public enum RawAnalogEnum : ushort
        {
            O2 = 0,
            BAROMETRIC_PRESSURE = 1, // (mmHg)
            AMBIENT_TEMPERATURE = 2,
            U_REF = 3,
            PISTON_TEMPERATURE_SETTING = 4, // tenths of °F
            AUX_1 = 5,
            AUX_2 = 6
        }       
        #endregion
        #region Environmental Conditions Enumerator
        public enum ConditionsEnum : ushort
        {
            /// <summary>
            /// The members have no explicit values, so BTPS is 0 up to ATPD at 4. Read also stores
            /// 0 when the Conditions key is missing or cannot be parsed.
            /// </summary>
            BTPS,
            STPD,
            SPD_T20,
            AM,
            ATPD
        }
        #endregion
        #endregion

        #region Read from config file
        #region Settings
        public static Boolean Read(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // Convert.ToUInt16 and Convert.ToByte return 0 for a missing key, whose value is null.
            // They throw on text that is not a number or is out of range, such as 70000 for a
            // UInt16.
            _samplingRate = Convert.ToUInt16(configuration["SamplingRate"]);
            _displayRate = Convert.ToUInt16(configuration["DisplayRate"]);
            _windowLength = Convert.ToByte(configuration["WindowLength"]);
            _flowThreshold = 10;
            // The invariant culture makes a decimal point parse the same way under every system
            // locale, so "0.5" is always one half.
            _flowFIFOSize = Convert.ToDouble(configuration["FlowFIFOSize"], System.Globalization.CultureInfo.InvariantCulture);

            ConditionsEnum conditions;
            // The TryParse result is ignored: on failure, conditions keeps its default of 0
            // (BTPS). TryParse also accepts a number string, so "1" gives STPD.
            Enum.TryParse<ConditionsEnum>(configuration["Conditions"], out conditions);
             
            _conditions = (UInt16)conditions;

            // Convert.ToBoolean gives false for a missing key, accepts True or False in any letter
            // case, and throws FormatException for any other text.
            _manikinPresent = Convert.ToBoolean(configuration["ManikinPresent"]);
            _showAllWaveforms = Convert.ToBoolean(configuration["ShowAllWaveforms"]);

            // Names and units come from separate sections and are not matched against each other,
            // so the two lists can differ in length; a missing section yields an empty list.
            List<String> names = configuration.GetSection("NumericValuesName").GetChildren().Select(x => x.Value).ToList();
            List<String> units = configuration.GetSection("NumericValuesUnit").GetChildren().Select(x => x.Value).ToList();

            _continuousDataInfo = new NumericValues();
            _continuousDataInfo.name = names;
            _continuousDataInfo.unit = units;
            
            List<String> namesBreath = configuration.GetSection("BreathByBreathValuesName").GetChildren().Select(x => x.Value).ToList();
            List<String> unitsBreath = configuration.GetSection("BreathByBreathValuesUnit").GetChildren().Select(x => x.Value).ToList();

            _breathByBreathDataInfo = new NumericValues();
            _breathByBreathDataInfo.name = namesBreath;
            _breathByBreathDataInfo.unit = unitsBreath;

            // Returns true on every path that completes; a conversion failure surfaces as an
            // exception rather than as false.
            return true;
        }
        public static void ReadParameters(ref ASLFileHandler.VR3ConfigHandler Handler)
        {            
            // Reads the VR3Variables section of the classic configuration file; the cast expects
            // the List that VR3VariablesHandler.Create returns. Handler is passed by ref but is
            // not reassigned here.
            List<ASLFileHandler.ConfigHandler.SerializableModule> modules = (List<ASLFileHandler.ConfigHandler.SerializableModule>)System.Configuration.ConfigurationManager.GetSection("VR3Variables");
            Handler.MakeFromSerializable(modules);
        }
        #endregion

        #region Update to File
        public static Boolean UpdateValue(String key, String value)
        {
            // ConfigurationUserLevel.None opens the configuration file beside the executable, not
            // a per-user file.
            System.Configuration.Configuration loadconfiguration = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key must already exist in appSettings: the indexer returns null for a missing
            // key, and setting Value on that null then throws.
            loadconfiguration.AppSettings.Settings[key].Value = value;
            // Modified writes only the changed settings back to the file.
            loadconfiguration.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, ConfigurationManager.AppSettings would keep returning the
            // values it had cached before the save.
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
        #endregion
        #endregion
    }
}

namespace ASLConnector
{
    /// <summary>
    /// Each pair M and B maps a simulator setting x to an ASL value as M*x + B.
    /// </summary>
    public static class ConversionConstants
    {
        // Airway Resistance
        //      AIRWAY VALS (ASL <---> 5)
        public const double ASL_ZERO_AIRWAY_RESISTANCE = 5;
        public const double ASL_FULL_AIRWAY_RESISTANCE = 150;
        /// <summary>
        /// 5 maps to 0 and 150 maps to 100 (0.6897*150 - 3.448 = 100), so this scale is 5 to 150
        /// onto 0 to 100.
        /// </summary>
        public const double M_R_TRACHEA = 0.6896551724137931;
        public const double B_R_TRACHEA = -3.4482758620689653;

        // lung resistance
        // NOTE: ASL's minimum is 5, and we are assuming that 5 = healthy and 150 = PE... making the scale from 0-150
        public const double ASL_ZERO_LUNG_RESISTANCE = 0;
        public const double ASL_FULL_LUNG_RESISTANCE = 150;
        /// <summary>
        /// With B at 0, 0 maps to 0 and 150 maps to 100.
        /// </summary>
        public const double M_R_LEFT_RIGHT = 0.6666666666666666;
        public const double B_R_LEFT_RIGHT = 0;

        // Compliance
        public const double ASL_ZERO_LUNG_COMPLIANCE = 5;
        public const double ASL_FULL_LUNG_COMPLIANCE = 50;
        /// <summary>
        /// 5 maps to 0 and 50 maps to 100 (2.2222*50 - 11.111 = 100).
        /// </summary>
        public const double M_C = 2.2222222222222223;
        public const double B_C = -11.11111111111111;

        // ASL Obstruction RESISTANCE
        public const double ASL_ZERO_OBSTRUCTION_RESISTANCE = 5;
        public const double ASL_FULL_OBSTRUCTION_RESISTANCE = 500;
        /// <summary>
        /// This pair runs the other way, 0 to 100 onto 5 to 500: 4.95*100 + 5 = 500.
        /// </summary>
        public const double M_OR = 4.95;
        public const double B_OR = 5;

        // ASL Obstruction COMPLIANCE
        public const double ASL_ZERO_OBSTRUCTION_COMPLIANCE = 50;
        public const double ASL_FULL_OBSTRUCTION_COMPLIANCE = 5;
        /// <summary>
        /// A falling line, 0 to 100 onto 50 to 5: -0.45*100 + 50 = 5.
        /// </summary>
        public const double M_OC = -0.45;
        public const double B_OC = 50;
    }


    /// <summary>
    /// Event that will be raised once data has been collected.
    /// </summary>
    public delegate void NewBreathByBreathDataEventHandler(object sender, NewBreathByBreathDataEventArgs e);

    /// <summary>
    /// Event that will be raised once data has been collected on second iteration and beyond.
    /// </summary>
    public delegate void NewContinuousDataEventHandler(object sender, NewContinuousDataEventArgs e);
}

using ASLFileHandler;
using System;

namespace ASLConnector
{
	/// <summary>
	/// Class that holds data to measure how many steps any given VR3 parameter has set.
	/// </summary>
	internal class StepsPerChangeData
	{
        public readonly VariableData Variable;
		public readonly double InitValue;
		public readonly double TargetValue;
		public readonly byte StepsPerChange;
		public byte CurrentStep;

        public StepsPerChangeData(VariableData variable, double targetValue, byte stepsPerChange)
        {
            Variable = variable;
            // The start value is taken from the variable at construction, so the ramp begins from
            // whatever value is currently stored.
            InitValue = ASLParameterManager.GetDouble(variable);
            TargetValue = targetValue;
            StepsPerChange = stepsPerChange;
            CurrentStep = 0;
        }

        /// <summary>
        /// Returns false if all the steps are done
        /// </summary>
		public bool SetNextStep()
		{
            //Update the step
            CurrentStep++;
            // Once past the last step the method only reports completion and writes nothing.
            if (CurrentStep > StepsPerChange)
            {
                return false;
            }

            //Calculate the new value
            double resultValue;
            //Test if it is a compliance paramater then take the inverse first
            if (Variable.Variable.IndexOf("c_") != -1)
            {
                if (MainHandler.BridgeClient.ManikinAge == "Baby")
                {
                    // For example, 20 to 40 in 4 steps: 1000/20 = 50 and 1000/40 = 25. Step 1
                    // gives 50 - 6.25 = 43.75, so 1000/43.75 = 22.86. Here, for "Baby", there is
                    // no rounding.
                    resultValue = 1000d * (1d / TargetValue - 1d / InitValue) / StepsPerChange * CurrentStep + 1000d / InitValue;
                    resultValue = 1000d / resultValue;
                }
                else
                {
                    // The same calculation, but the elastance is rounded first. Step 1 above gives
                    // 44, so 1000/44 = 22.73.
                    resultValue = Math.Round(1000d * (1d / TargetValue - 1d / InitValue) / StepsPerChange * CurrentStep + 1000d / InitValue);
                    resultValue = 1000d / resultValue;
                }

            }
            else
            {
                // Other variables ramp linearly and are rounded to whole numbers. For example, 5
                // to 25 in 4 steps gives 10 at step 1.
                resultValue = Math.Round((TargetValue - InitValue) / StepsPerChange * CurrentStep + InitValue);
            }
            //Update the internal document
            ASLParameterManager.Set(Variable, resultValue);

            // Check if any more steps are required
            if (CurrentStep >= StepsPerChange)
            {
                return false;
            }
            return true;
        }
	}
}

// Plain stand-in for the device SDK's client of the manikin bridge (LaerdalBridgeClient), which talks
// to the manikin host through the bridge process; neither is to be had here. It answers as a bridge
// with one manikin would: Connect(name) connects to it, reporting the state changes, and the type,
// age and address come from the environment variables BRIDGE_MANIKIN_TYPE, BRIDGE_MANIKIN_AGE and
// BRIDGE_MANIKIN_IP (none set: type UNKNOWN, age Adult, no address).
using System;
using System.Net;

namespace IngMar.SDK.Bridge
{
    public class LaerdalBridgeClient
    {
        public event EventHandler ManikinTypeChange;
        public event EventHandler ManikinStateChange;

        private byte state;
        private int volume;

        public string ManikinName { get; private set; }
        public string ManikinType { get; private set; } = "UNKNOWN";
        public string ManikinAge { get; } = Environment.GetEnvironmentVariable("BRIDGE_MANIKIN_AGE") ?? "Adult";
        public IPAddress ManikinIPAddress { get; } =
            IPAddress.TryParse(Environment.GetEnvironmentVariable("BRIDGE_MANIKIN_IP"), out var address) ? address : null;
        public bool RightMainstem { get; set; }

        /// <summary>0 unconnected, 1 connecting, 2 connected (the manikin states of the pipe protocol).</summary>
        public byte ManikinState
        {
            get { return state; }
            private set { state = value; ManikinStateChange?.Invoke(this, EventArgs.Empty); }
        }

        public string Test(string caller)
        {
            return "Bridge ready for " + caller;
        }

        public bool Connect(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            ManikinState = 1;
            ManikinName = name;
            ManikinType = Environment.GetEnvironmentVariable("BRIDGE_MANIKIN_TYPE") ?? "UNKNOWN";
            ManikinTypeChange?.Invoke(this, EventArgs.Empty);
            ManikinState = 2;
            return true;
        }

        /// <summary>Left volume in the upper 16 bits, right in the lower (mL).</summary>
        public void SetVolume(int volume)
        {
            this.volume = volume;
        }

        public void Exit()
        {
            ManikinState = 0;
        }
    }
}

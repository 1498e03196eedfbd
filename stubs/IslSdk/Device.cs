// Stand-in for the breathing simulator's device SDK (Device, the lung models), which is not to be had here.
// It simulates the device instead of driving one: Connect/Start/Stop/Disconnect move it through the
// states the program reads, and GetBuffer returns the samples produced since the last call, computed
// from the lung model last sent with UpdateLungModel: a spontaneous effort from rate and effort drives
// two chambers, each filling through its resistance against its compliance (ComplianceLeft/Right hold
// the elastances, 1000 / the VR3 compliance). It samples at
// 512 / DataRate Hz; volumes are in L, pressures in cmH2O, times in s. Compiled into ASLConnector,
// because the samples are the program's own RawData.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ASLConnector;
using ASLConnector.Models;
using RawData = ASLConnector.RawData;

namespace IngMar.Isl
{
    /// <summary>The lung parameters the program sets on the device.</summary>
    public class LungModel
    {
        public bool OneCompartment { get; set; }
        public bool InEqualsOut { get; set; } = true;
        public float ResistanceIn { get; set; }
        public float ResistanceOut { get; set; }
        public float RTracheaIn { get; set; }
        public float RTracheaOut { get; set; }
        public float RLeftIn { get; set; }
        public float RLeftOut { get; set; }
        public float RRightIn { get; set; }
        public float RRightOut { get; set; }
        /// <summary>Set as 1000 / the VR3 compliance (mL/cmH2O), so it holds the elastance in cmH2O/L.</summary>
        public double ComplianceLeft { get; set; }
        public double ComplianceRight { get; set; }
        /// <summary>breaths per minute</summary>
        public double RespiratoryRate { get; set; }
        /// <summary>peak inspiratory muscle pressure, cmH2O</summary>
        public double Effort { get; set; }
        public double ExpPressure { get; set; }
        public byte InspRise { get; set; }
        public byte InspHold { get; set; }
        public byte InspRelease { get; set; }
        public byte ExpRise { get; set; }
        public byte ExpHold { get; set; }
        public byte ExpRelease { get; set; }
        public List<BreathEffortHandler.Data> EffortProfile { get; set; }

        public static LungModel AdultNormal()
        {
            return new LungModel
            {
                RTracheaIn = 5, RTracheaOut = 5, ResistanceIn = 5, ResistanceOut = 5,
                RLeftIn = 5, RLeftOut = 5, RRightIn = 5, RRightOut = 5,
                ComplianceLeft = 20, ComplianceRight = 20,
                RespiratoryRate = 12, Effort = 8
            };
        }

        public LungModel Copy()
        {
            return (LungModel)MemberwiseClone();
        }
    }
}

namespace IngMar.SDK.Models
{
    public class LungModel
    {
        public IngMar.Isl.LungModel SimplifiedLungModel { get; set; }
    }
}

namespace IngMar.SDK.Devices
{
    public delegate void LungModelChangedHandler(Device device, IngMar.SDK.Models.LungModel model);

    public class Device
    {
        public enum DeviceStates { NOTCONNECTED, CONNECTED, RUNNING, SIMULATIONENDED, DATAREADY, TIMEDOUT, DISCONNECTED }
        public enum IslType { V2 }

        public event LungModelChangedHandler OnLungModelChanged;

        private readonly object sync = new object();
        private readonly Stopwatch clock = new Stopwatch();
        private IngMar.Isl.LungModel active;
        private List<VarsForAnalysis> varsList;
        private long produced;
        private double leftVolume, rightVolume, phase;
        private int breathNumber;

        public Device(object owner, string port)
        {
            CurrentModel = new IngMar.SDK.Models.LungModel { SimplifiedLungModel = IngMar.Isl.LungModel.AdultNormal() };
            active = iModel.Copy();
        }

        public DeviceStates Status { get; private set; } = DeviceStates.NOTCONNECTED;
        public int DataRate { get; set; } = 4;
        public IslType DeviceType { get; set; } = IslType.V2;
        public string ConnectionType { get; private set; }
        public bool IsEmulatedDevice { get { return true; } }
        public IngMar.SDK.Models.LungModel CurrentModel { get; }
        public IngMar.Isl.LungModel iModel { get { return CurrentModel.SimplifiedLungModel; } }

        public string DetectDevice()
        {
            return "simulated device (" + Status + ")";
        }

        public bool Connect(string address)
        {
            ConnectionType = address == null ? "Internal" : address.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? "Serial" : "Tcp";
            Status = DeviceStates.CONNECTED;
            return true;
        }

        public bool Disconnect()
        {
            Stop();
            Status = DeviceStates.DISCONNECTED;
            return true;
        }

        public bool Start()
        {
            if (Status == DeviceStates.NOTCONNECTED || Status == DeviceStates.DISCONNECTED)
                return false;
            lock (sync)
            {
                produced = 0;
                leftVolume = rightVolume = phase = 0;
                breathNumber = 0;
                varsList = new List<VarsForAnalysis>();
                clock.Restart();
                Status = DeviceStates.RUNNING;
            }
            return true;
        }

        public void Stop()
        {
            clock.Stop();
            if (Status == DeviceStates.RUNNING)
                Status = DeviceStates.SIMULATIONENDED;
        }

        /// <summary>Sends the parameters of CurrentModel to the simulation.</summary>
        public void UpdateLungModel()
        {
            lock (sync)
            {
                active = iModel.Copy();
            }
            OnLungModelChanged?.Invoke(this, CurrentModel);
        }

        /// <summary>The samples produced since the last call, empty when not running.</summary>
        public List<RawData> GetBuffer()
        {
            var samples = new List<RawData>();
            lock (sync)
            {
                if (Status != DeviceStates.RUNNING)
                    return samples;
                double rate = 512.0 / Math.Max(1, DataRate);
                long due = (long)(clock.Elapsed.TotalSeconds * rate);
                for (; produced < due; produced++)
                    samples.Add(NextSample(1 / rate));
            }
            return samples;
        }

        private RawData NextSample(double period)
        {
            var m = active;
            double breathPeriod = m.RespiratoryRate > 0 ? 60 / m.RespiratoryRate : double.PositiveInfinity;
            phase += period / breathPeriod;
            if (phase >= 1 || varsList.Count == 0)
            {
                phase %= 1;
                breathNumber++;
                varsList.Add(new VarsForAnalysis
                {
                    BreathFileNum = breathNumber, Frequency = 1 / period, SamplePeriod = period,
                    RTracheaIn = m.RTracheaIn, RTracheaOut = m.RTracheaOut, RLeftIn = m.RLeftIn, RLeftOut = m.RLeftOut,
                    RRightIn = m.RRightIn, RRightOut = m.RRightOut, CLeft = 1000 / m.ComplianceLeft, CRight = 1000 / m.ComplianceRight,
                    CLeftCompensated = 1000 / m.ComplianceLeft, CRightCompensated = 1000 / m.ComplianceRight,
                    GasTemp = 22, CylinderTemp = 22, Pbaro = 101.325, SpontaneousBreath = m.Effort > 0, LungModel = 1
                });
            }

            // Inspiratory effort over the first third of the breath, expiratory effort over the second.
            double muscle = 0;
            if (m.RespiratoryRate > 0 && phase < 1.0 / 3)
                muscle = -m.Effort * Math.Sin(3 * Math.PI * phase);
            else if (m.RespiratoryRate > 0 && phase < 2.0 / 3)
                muscle = m.ExpPressure * Math.Sin(3 * Math.PI * (phase - 1.0 / 3));

            bool rightAsLeft = m.OneCompartment;
            double cLeft = 1 / m.ComplianceLeft, cRight = 1 / (rightAsLeft ? m.ComplianceLeft : m.ComplianceRight);
            double leftFlow = 0, rightFlow = 0;
            const int steps = 8;
            for (int s = 0; s < steps; s++)
            {
                leftFlow = ChamberFlow(leftVolume, cLeft, muscle, m.RTracheaIn + m.RLeftIn, m.RTracheaOut + m.RLeftOut, m.InEqualsOut);
                rightFlow = ChamberFlow(rightVolume, cRight, muscle, m.RTracheaIn + (rightAsLeft ? m.RLeftIn : m.RRightIn),
                    m.RTracheaOut + (rightAsLeft ? m.RLeftOut : m.RRightOut), m.InEqualsOut);
                leftVolume += leftFlow * period / steps;
                rightVolume += rightFlow * period / steps;
            }

            double flow = leftFlow + rightFlow;
            return new RawData
            {
                Time = (produced + 1) * period,
                AirwayPressure = 0,
                MusclePressure = muscle,
                TrachealPressure = -(m.RTracheaIn * flow),
                Chamber1Volume = leftVolume,
                Chamber2Volume = rightVolume,
                TotalVolume = leftVolume + rightVolume,
                TidalVolume = leftVolume + rightVolume,
                Chamber1Pressure = (cLeft > 0 ? leftVolume / cLeft : 0) + muscle,
                Chamber2Pressure = (cRight > 0 ? rightVolume / cRight : 0) + muscle,
                Flow = flow,
                BreathFileNumber = breathNumber,
                VarsForAnalysis = varsList
            };
        }

        /// <summary>Flow into a chamber from the open airway (0 cmH2O), in L/s.</summary>
        private static double ChamberFlow(double volume, double compliance, double muscle, double rIn, double rOut, bool inEqualsOut)
        {
            double alveolar = (compliance > 0 ? volume / compliance : 0) + muscle;
            double resistance = alveolar < 0 || inEqualsOut ? rIn : rOut;
            return -alveolar / Math.Max(resistance, 0.1);
        }
    }
}

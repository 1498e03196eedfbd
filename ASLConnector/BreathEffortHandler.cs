/*
 * Builds one breath of a pressure-over-time profile, sampled at 512 Hz, from ten byte settings and
 * writes it to a text file. Each setter stores its value and regenerates the profile through
 * ComputeEffort; UpdateData routes named VariableData updates into those setters. Phases run back
 * to back (insp rise, hold, release, pause, exp rise, hold, release, then zeros), each lasting its
 * percentage of 60/Rate seconds; the generators differ only in edge shape. A static Mutex guards
 * the profile across generators and writers, and Write(sender, e) persists the profile on its
 * PropertyChanged notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using ASLFileHandler;

namespace ASLConnector
{
    public class BreathEffortHandler :INotifyPropertyChanged
    {
        /// <summary>
        /// Setting this directly neither takes the mutex nor raises PropertyChanged; the generators
        /// replace the list wholesale.
        /// </summary>
        public List<Data> PressureProfile
        {
            get { return _pressureProfile; }
            set { _pressureProfile = value; }
        }
        private List<Data> _pressureProfile;
        /// <summary>
        /// Defaults give 12 breaths per minute, so 5 s per breath, and a 5 cmH2O inspiratory
        /// effort. Phase lengths are percent of the breath period: 26 + 6 + 24 = 56 % of 5 s, i.e.
        /// 2.8 s of inspiratory effort, with the rest at zero.
        /// </summary>
        private byte _rate = 12;
        private byte _inspPressure = 5;
        private byte _inspRise = 26;
        private byte _pause = 0;
        private byte _inspRelease = 24;
        private byte _expPressure = 0;
        private byte _inspHold = 6;
        private byte _expRise = 0;
        private byte _expHold = 0;
        private byte _expRelease = 0;

        /// <summary>
        /// Every setter recomputes the profile at once, so setting several values in a row
        /// regenerates it once per assignment, each time with the sinusoidal shape.
        /// </summary>
        public byte Rate
        {
            get { return _rate; }
            set
            {
                _rate = value;
                ComputeEffort();
            }
        }
        public byte Pause
        {
            get { return _pause; }
            set {
                _pause = value;
                ComputeEffort();
            }
        }
        public byte InspPressure
        {
            get { return _inspPressure; }
            set {
                _inspPressure = value;
                ComputeEffort();
            }
        }
        public byte ExpPressure
        {
            get { return _expPressure; }
            set {
                _expPressure = value; 
                ComputeEffort();
            }
        }
        public byte InspRise
        {
            get { return _inspRise; }
            set {
                _inspRise = value;
                ComputeEffort();
            }
        }
        public byte InspHold
        {
            get { return _inspHold; }
            set {
                _inspHold = value; 
                ComputeEffort();
            }
        }
        public byte InspRelease
        {
            get { return _inspRelease; }
            set {
                _inspRelease = value; 
                ComputeEffort();
            }
        }
        public byte ExpRise
        {
            get { return _expRise; }
            set {
                _expRise = value; 
                ComputeEffort();
            }
        }
        public byte ExpHold
        {
            get { return _expHold; }
            set {
                _expHold = value;
                ComputeEffort();
            }
        }
        public byte ExpRelease
        {
            get { return _expRelease; }
            set {
                _expRelease = value;
                ComputeEffort();
            }
        }

        
        /// <summary>
        /// Static, so one lock covers every instance and every caller of the generators and Write
        /// methods. A Mutex belongs to the thread that acquired it and must be released by that
        /// same thread.
        /// </summary>
        public static Mutex mutex = new Mutex();

        
        public class Data
        {
            public double Time { get; set; } //Second
            public double Pressure { get; set; } //cmH2O
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Only the sinusoidal generator runs on setter changes; FirstOrderEffort and
        /// SecondOrderEffort apply only when called directly and are replaced at the next setter
        /// change.
        /// </summary>
        public void ComputeEffort()
        {
            SinusoidalEffort();
        }
        public void SinusoidalEffort()
        {
            try
            {
                // Gives up after one second without touching the profile or raising
                // PropertyChanged.
                if (!mutex.WaitOne(1000))
                {
                    GlobalLogger.Log("BEH2 DEBUG", "SE Wait Failed!");
                    return;
                }
                var breathData = new List<Data>();
                // A rate of 0 would make secPerBreath infinite, so a flat profile of 2560
                // zero-pressure samples is produced instead; every Time stays 0 because the array
                // is never filled. 2560 is the length a 12-per-minute profile gets.
                if (_rate == 0)
                {
                    var time = new double[2560];
                    foreach(var timeValue in time)
                    {
                        breathData.Add(new Data
                        {
                            Time = timeValue,
                            Pressure = 0
                        });
                    }
                    _pressureProfile = breathData;
                    mutex.ReleaseMutex();
                    OnPropertyChanged(new PropertyChangedEventArgs("PressureProfile"));
                    return;
                }
                
                // With defaults, 60 / 12 = 5 s per breath gives 512 × 5 = 2560 samples spaced
                // 1/512 s apart; the array size is truncated, so any fraction of the product is
                // dropped.
                var secPerBreath = 60.0 / _rate;

                var sampleTimes = new double[(int)(512.0 * secPerBreath)];
                var pause = (int)0.1 * 512;
                for (var tn = 0; tn < sampleTimes.Length; tn++)
                {
                    sampleTimes[tn] = tn / 512.0;
                }
                var elapsedSecs = 0.0;
                // Rise length with defaults is 26 % of 5 s = 1.3 s, so the loop runs for t =
                // 0..665 (t < 665.6). frequency = 1/(4 × 1.3) ≈ 0.192 Hz makes the sine argument
                // reach π/2 at the phase end, so pressure falls from 0 to -InspPressure along a
                // quarter sine.
                var secs = _inspRise / 100.0 * secPerBreath;
                var frequency = 1.0 / (secs * 4.0);
                var sinestart = 0;
                int t;
                for (t = 0; t < secs * 512.0; t++)
                {
                    // When the phase percentages add up to more than 100, later t values fall past
                    // the array; continue still advances t to the bound but adds nothing, so the
                    // profile never exceeds sampleTimes.Length entries.
                    if (t >= sampleTimes.Length) continue;
                    // sinestart restarts at 0 in each shaped phase, so the sine sees time since
                    // the phase began while the stored Time stays absolute.
                    var val = (-_inspPressure) * Math.Sin(2.0 * Math.PI * frequency * (sampleTimes[sinestart]));
                    breathData.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    sinestart++;
                }
                // elapsedSecs is the end time, in seconds, of the phases written so
                // far and becomes the start of the next loop bound.
                elapsedSecs += secs;
                // Hold at -InspPressure; with defaults 6 % is 0.3 s, giving the bound (1.3 + 0.3)
                // × 512 = 819.2, so t runs 666..819.
                secs = _inspHold / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    breathData.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = -_inspPressure
                    });
                }

                elapsedSecs += secs;
                secs = _inspRelease / 100.0 * secPerBreath;
                // The added π/2 turns the sine into a cosine, so the release starts at
                // -InspPressure and reaches 0 at the phase end; defaults give 1.2 s, up to t <
                // 1433.6.
                frequency = 1.0 / (secs * 4.0);
                sinestart = 0;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    var val = (-_inspPressure) * Math.Sin(2.0 * Math.PI * frequency * (sampleTimes[sinestart]) + (Math.PI / 2.0));
                    breathData.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    sinestart++;
                }

                //Last pause
                elapsedSecs += secs + pause;
                // A zero-pressure gap between inspiratory and expiratory effort; at the default of
                // 0 % it adds no samples.
                secs = _pause / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;
                    breathData.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = 0
                    });
                }

                //Post gas exchange
                elapsedSecs += secs;
                secs = _expRise / 100.0 * secPerBreath;
                // A phase set to 0 makes frequency infinite. Its loop bound then equals the previous
                // bound, so the body never runs and no NaN reaches the profile.
                frequency = 1.0 / (secs * 4.0);
                sinestart = 0;
                for (; t < (secs + elapsedSecs)  * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    // Expiratory edges mirror the inspiratory ones with a positive sign: a quarter
                    // sine up to ExpPressure, a hold, then a cosine back to 0. With the default
                    // ExpPressure of 0 they all write zeros.
                    var val = _expPressure * Math.Sin(2.0 * Math.PI * frequency * (sampleTimes[sinestart]));
                    breathData.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    sinestart++;
                }
                elapsedSecs += secs;
                secs = _expHold / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;
                    breathData.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = _expPressure
                    });
                }
                elapsedSecs += secs;
                secs = _expRelease / 100.0 * secPerBreath;
                frequency = 1.0 / (secs * 4.0);
                sinestart = 0;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    var val = _expPressure * Math.Sin(2.0 * Math.PI * frequency * (sampleTimes[sinestart]) + (Math.PI / 2.0));
                    breathData.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    sinestart++;
                }
                //Write the final zeros
                for (; t < sampleTimes.Length; t++)
                {
                    // Pads with zero pressure to the end of the breath; since each t below
                    // sampleTimes.Length is visited exactly once across all loops, the profile
                    // always holds exactly one entry per sample time, in order.
                    if(t < sampleTimes.Length)breathData.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = 0
                    });
                    sinestart++;
                }
                
                // The finished list is published in a single assignment while the mutex is held.
                _pressureProfile = breathData;
            }
            catch (Exception e)
            {
                // An exception leaves the previous profile in place; the mutex is still released
                // and PropertyChanged still raised.
                GlobalLogger.Log("BEH", $"Exception {e}");
            }
            // Notification comes after the release, so a handler such as Write(sender, e) acquires
            // the mutex afresh.
            mutex.ReleaseMutex();
            OnPropertyChanged(new PropertyChangedEventArgs("PressureProfile"));
        }
        /// <summary>
        /// Uses the same phase layout and loop bounds as SinusoidalEffort, but each edge is
        /// exponential, with a time constant of one tenth of the phase length. By the phase end
        /// exp(-10) ≈ 0.000045 remains, so the edge has all but reached its target.
        /// </summary>
        public void FirstOrderEffort()
        {
            if (!mutex.WaitOne(1000))
            {
                GlobalLogger.Log("BEH2 DEBUG", "FOE Wait Failed!");
                return;
            }
            try
            {
                // The profile field is replaced here and filled in place, rather than built aside
                // and assigned at the end.
                _pressureProfile = new List<Data>();
                if (_rate == 0)
                {
                    var time = new double[2560];
                    foreach (var timeValue in time)
                    {
                        _pressureProfile.Add(new Data
                        {
                            Time = timeValue,
                            Pressure = 0
                        });
                    }
                    // This early return is inside the try, so the finally still releases the
                    // mutex; PropertyChanged is raised here while the mutex is still held.
                    OnPropertyChanged(new PropertyChangedEventArgs("PressureProfile"));
                    return;
                }

                var secPerBreath = 60.0 / _rate;

                var sampleTimes = new double[(int)(512.0 * secPerBreath)];
                byte timeConstantsPerPhase = 10;
                for (var tn = 0; tn < sampleTimes.Length; tn++)
                {
                    sampleTimes[tn] = tn / 512.0;
                }
                var elapsedSecs = 0.0;
                var secs = _inspRise / 100.0 * secPerBreath;
                var time_con = secs / timeConstantsPerPhase;
                double val;
                var start = 0;
                int t;
                for (t = 0; t < secs * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    // The rise (e^(-t/τ) − 1) × InspPressure goes from 0 toward -InspPressure.
                    // With defaults τ = 1.3 / 10 = 0.13 s, so after 0.13 s the pressure is about
                    // -0.632 × 5 ≈ -3.16.
                    val = (Math.Exp(-sampleTimes[start] / time_con) - 1.0) * _inspPressure;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    start++;
                }
                elapsedSecs += secs;
                secs = _inspHold / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = -_inspPressure
                    });
                }

                elapsedSecs += secs;
                secs = _inspRelease / 100.0 * secPerBreath;
                time_con = secs / timeConstantsPerPhase;
                start = 0;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    // The release decays from -InspPressure toward 0, using the release phase's
                    // own time constant.
                    val = (-Math.Exp(-sampleTimes[start] / time_con)) * _inspPressure;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    start++;
                }
                
                //Last pause
                elapsedSecs += secs;
                secs = _pause / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = 0
                    });
                }

                elapsedSecs += secs;
                secs = _expRise / 100.0 * secPerBreath;
                time_con = secs / timeConstantsPerPhase;
                start = 0;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    // The expiratory rise climbs from 0 toward ExpPressure, and the release below
                    // decays from ExpPressure back toward 0.
                    val = (1.0 - Math.Exp(-sampleTimes[start] / time_con)) * _expPressure;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    start++;
                }
                elapsedSecs += secs;
                secs = _expHold / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = _expPressure
                    });
                }
                elapsedSecs += secs;
                secs = _expRelease / 100.0 * secPerBreath;
                time_con = secs / timeConstantsPerPhase;
                start = 0;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    val = (Math.Exp(-sampleTimes[start] / time_con)) * _expPressure;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    start++;
                }
               
                //Write the final zeros
                for (; t < sampleTimes.Length; t++)
                {
                    if(t < sampleTimes.Length)_pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = 0
                    });
                    start++;
                }
            }
            catch (Exception e)
            {
                // On an exception, the profile keeps whatever samples were added before it.
                GlobalLogger.Log("BEH", $"Exception {e}");
            }
            finally
            {
                // Every path after a successful wait passes through here, including the rate-0
                // return.
                mutex.ReleaseMutex();
            }
            // Raised after the finally, also when generation threw.
            OnPropertyChanged(new PropertyChangedEventArgs("PressureProfile"));
        }
        /// <summary>
        /// Each edge is an exponential envelope times a sine, divided by sin(phase) so it equals 1
        /// at local time 0. The rise therefore starts at 1 - 1 = 0, and the release starts at
        /// -InspPressure.
        /// </summary>
        public void SecondOrderEffort()
        {
            if (!mutex.WaitOne(1000))
            {
                GlobalLogger.Log("BEH2 DEBUG", "SOE Wait Failed!");
                return;
            }
            try
            {
                _pressureProfile = new List<Data>();
                if (_rate == 0)
                {
                    var time = new double[2560];
                    foreach(var timeValue in time)
                    {
                        _pressureProfile.Add(new Data
                        {
                            Time = timeValue,
                            Pressure = 0
                        });
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("PressureProfile"));
                    return;
                }

                var secPerBreath = 60.0 / _rate;
                
                var sampleTimes = new double[(int)(512.0 * secPerBreath)];
                float freq = 1.0F;
                byte timeConstantsPerPhase = 10;
                for (var tn = 0; tn < sampleTimes.Length; tn++)
                {
                    sampleTimes[tn] = tn / 512.0;
                }
                var elapsedSecs = 0.0;
                var secs = _inspRise / 100.0 * secPerBreath;
                var time_con = secs / timeConstantsPerPhase;
                // The phase is an angle in radians, not the breathing rate. For time_con =
                // 0.13 s it is atan(0.13) ≈ 0.129. freq is 1 rad/s.
                var phase = Math.Atan(freq * time_con);
                double val;
                var start = 0;
                int t;
                for (t = 0; t < secs * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    // With defaults τ = 0.13 s and phase ≈ 0.129 rad; the e^(-t/τ) factor
                    // dominates, so by the end of the 1.3 s rise the bracket is near -1 and the
                    // pressure near -InspPressure.
                    val = (Math.Exp(-sampleTimes[start] / time_con) * Math.Sin(freq * sampleTimes[start] + phase) / Math.Sin(phase) - 1.0) * _inspPressure;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    start++;
                }
                elapsedSecs += secs;
                secs = _inspHold / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = -_inspPressure
                    });
                }

                elapsedSecs += secs;
                secs = _inspRelease / 100.0 * secPerBreath;
                // Dividing by 10 matches timeConstantsPerPhase, so this time constant is also a
                // tenth of the phase.
                time_con = secs / 10;
                phase = Math.Atan(freq * time_con);
                start = 0;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    // The release starts at -InspPressure and decays toward 0 under the same
                    // damped sine.
                    val = (-Math.Exp(-sampleTimes[start] / time_con) * Math.Sin(freq * sampleTimes[start] + phase) / Math.Sin(phase) * _inspPressure);
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    start++;
                }
                
                //Last pause
                elapsedSecs += secs;
                secs = _pause / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = 0
                    });
                }

                elapsedSecs += secs;
                secs = _expRise / 100.0 * secPerBreath;
                time_con = secs / timeConstantsPerPhase;
                phase = Math.Atan(freq * time_con);
                start = 0;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    // Expiratory edges use the same damped shape with a positive sign: a rise from
                    // 0 toward ExpPressure, then a release from ExpPressure toward 0.
                    val = (1.0 - Math.Exp(-sampleTimes[start] / time_con) * Math.Sin(freq * sampleTimes[start] + phase) / Math.Sin(phase)) * _expPressure;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    start++;
                }
                elapsedSecs += secs;
                secs = _expHold / 100.0 * secPerBreath;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = _expPressure
                    });
                }
                elapsedSecs += secs;
                secs = _expRelease / 100.0 * secPerBreath;
                time_con = secs / timeConstantsPerPhase;
                phase = Math.Atan(freq * time_con);
                start = 0;
                for (; t < (secs + elapsedSecs) * 512.0; t++)
                {
                    if (t >= sampleTimes.Length) continue;

                    val = (Math.Exp(-sampleTimes[start] / time_con) * Math.Sin(freq * sampleTimes[start] + phase) / Math.Sin(phase) * _expPressure);
                    _pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = val
                    });
                    start++;
                }
               
                //Write the final zeros
                for (; t < sampleTimes.Length; t++)
                {
                    if(t < sampleTimes.Length)_pressureProfile.Add(new Data
                    {
                        Time = sampleTimes[t],
                        Pressure = 0
                    });
                    start++;
                }
            }
            catch (Exception e)            
            {
                // As in FirstOrderEffort, a failure leaves the partly built profile in place.
                GlobalLogger.Log("BEH", $"Exception {e}");
            }
            finally
            {
                mutex.ReleaseMutex();
            }
            OnPropertyChanged(new PropertyChangedEventArgs("PressureProfile"));
        }

        

        
        /// <summary>
        /// Has the EventHandler signature; the sender is read as a VariableData whose Variable
        /// names one setting. Unrecognised names are ignored, and each recognised one goes through
        /// its setter, so the profile is regenerated.
        /// </summary>
        public void UpdateData(object sender, EventArgs e)
        {
            
            var ent = sender as VariableData;
            try
            {
                switch (ent.Variable)
                {
                    
                    case "breathing_rate":
                        // Convert.ToByte rejects values outside 0–255 with OverflowException; a
                        // value of 0 here selects the flat zero profile.
                        Rate = Convert.ToByte(ent.Value);
                        break;
                    case "spont_pause_percent":
                        Pause = Convert.ToByte(ent.Value);
                        break;
                    case "spont_insp_pressure":
                        InspPressure = Convert.ToByte(ent.Value);
                        break;
                    case "spont_exp_pressure":
                        ExpPressure = Convert.ToByte(ent.Value);
                        break;
                    case "insp_rise":
                        InspRise = Convert.ToByte(ent.Value);
                        break;
                    case "insp_hold":
                        InspHold = Convert.ToByte(ent.Value);
                        break;
                    case "insp_release":
                        InspRelease = Convert.ToByte(ent.Value);
                        break;
                    case "exp_rise":
                        ExpRise = Convert.ToByte(ent.Value);
                        break;
                    case "exp_hold":
                        ExpHold = Convert.ToByte(ent.Value);
                        break;
                    case "exp_release":
                        ExpRelease = Convert.ToByte(ent.Value);
                        break;
                }
            }
            catch (OverflowException)
            {
                // The setting keeps its previous value, since the setter never ran.
                MainHandler.ASLLogger.Log("BreathEffortHandler", "The value: " + ent.Value + " couldn't be assigned to variable " + ent.Variable + ", because it was out of range for a byte variable" );
            }
            catch (Exception ex)
            {
                // Any other exception from the conversion or the setter is logged with the full
                // exception text.
                var sw = new StringWriter();
                sw.WriteLine(
                    "The value: {0} couldn't be assigned to variable {1} , because of an unhandled exeption: {2}", ent.Value,
                    ent.Variable, ex);
                MainHandler.ASLLogger.Log("BreathEffortHandler", sw.ToString());
            }
        }

        /// <summary>
        /// Acts only on PressureProfile notifications. It overwrites breath/current.in, relative to
        /// the working directory, with one pressure per line in invariant culture, so the decimal
        /// separator is always a period. It waits for the mutex with no timeout.
        /// </summary>
        public void Write(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "PressureProfile") return;
            try
            {
                BreathEffortHandler.mutex.WaitOne();
                var writer = new StreamWriter("breath/current.in", false);
                foreach (var t in PressureProfile)
                {
                    writer.WriteLine(t.Pressure.ToString(CultureInfo.InvariantCulture));
                }
                // Close flushes the buffered lines to the file.
                writer.Close();
            }
            catch (Exception ex)
            {
                GlobalLogger.Log("BEH Write Event", $"Exception {ex}");
            }
            finally
            {
                BreathEffortHandler.mutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Writes the same file as the event handler, but waits at most one second and formats
        /// pressures with the current culture, so under a culture with a comma decimal separator
        /// the lines use commas.
        /// </summary>
        public void Write()
        {
            if (!mutex.WaitOne(1000))
            {
                GlobalLogger.Log("BEH2 DEBUG", "WRITE Wait Failed!");
                return;
            }
            try
            {
                var writer = new StreamWriter("breath/current.in", false);
                foreach(var t in PressureProfile)
                {
                    writer.WriteLine(t.Pressure.ToString());
                }
                writer.Close();
            }
            catch (Exception e)
            {
                GlobalLogger.Log("BEH Write", $"Exception {e}");
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

    }
}

/*
 * Turns continuous volume data into left and right lung volumes and sends them to the simulator
 * through MainHandler.BridgeClient.SetVolume. The constructor seeds six filtered columns with 0
 * and subscribes to DataHandler. Each breath-by-breath event stores PEEP and baseline volume, and
 * each filtered-data event runs SendVolumesFiltered, which uses those stored values. Both volumes
 * travel in one Int32, left in the upper 16 bits and right in the lower 16.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using IngMar.SDK.Bridge;

namespace ASLConnector
{
    public class VolumesHandler : INotifyPropertyChanged
    {
        public object state;
        /// <summary>
        /// Scratch fields that are overwritten on each call; SendVolumesRaw and SendVolumesFiltered
        /// both write leftVol and rightVol.
        /// </summary>
        int currentRow;
        int leftVol;
        int rightVol;
        public double airwayPressure;
        double musclePressure;

        public bool isAssisted = false;
        public bool isSpontaneous = false;

        /// <summary>
        /// GetPEEPValues writes PEEP and baselineVolume, and every sample reads them: once PEEP
        /// exceeds 0.5, half the baseline is subtracted from each side.
        /// </summary>
        public double PEEP = 0;
        public double tidalVolume = 0;
        public double baselineVolume = 0;
        public double totalVol = 0;

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        private int lastVolL = 0;
        private int lastVolR = 0;

        /// <summary>
        /// Restores the queues of three zeros, so the moving average restarts from 0. It also
        /// clears the breath values, which turns off the baseline offset until the next breath
        /// event.
        /// </summary>
        public void ResetVolumeQueue()
        {
            lq = new Queue<int>(new[] { 0, 0, 0 });
            rq = new Queue<int>(new[] { 0, 0, 0 });
            PEEP = 0;
            tidalVolume = 0;
            baselineVolume = 0;
            totalVol = 0;
        }

        public double maxLungbagCapacity = 350;
        
        /// <summary>
        /// Three entries give a three-sample moving average. SendVolumesFiltered always dequeues one
        /// before enqueueing one, so the length never changes.
        /// </summary>
        Queue<int> lq = new Queue<int>( new[] { 0, 0, 0 } );
        Queue<int> rq = new Queue<int>(new[] { 0, 0, 0 });
        readonly SemaphoreSlim _volumeLock = new SemaphoreSlim(1, 1);
        public VolumesHandler(object Manikin)
        {
            // Registers a starting value of 0 for six filtered columns before subscribing to the
            // two data events.
            DataHandler.FilterData.Addvalue((ushort)Settings.FilteredEnum.CHAMBER2VOLUME, 0);
            DataHandler.FilterData.Addvalue((ushort)Settings.FilteredEnum.CHAMBER1VOLUME, 0);
            DataHandler.FilterData.Addvalue((ushort)Settings.FilteredEnum.TOTALVOLUME, 0);
            DataHandler.FilterData.Addvalue((ushort)Settings.FilteredEnum.AIRWAYPRESSURE, 0);
            DataHandler.FilterData.Addvalue((ushort)Settings.FilteredEnum.MUSCLEPRESSURE, 0);
            DataHandler.FilterData.Addvalue((ushort)Settings.FilteredEnum.TIDALVOLUME, 0);
            DataHandler.NewFilteredDataEvent += SendVolumesFiltered;
            DataHandler.NewBreathByBreathdataEvent += GetPEEPValues;
        }

        /// <summary>
        /// Holds the semaphore for one SendVolumesFiltered call so that only one caller at a time
        /// updates the queues and shared fields; finally releases it even if the call throws.
        /// </summary>
        private void SendVolumesHandler(object sender, NewContinuousDataEventArgs e)
        {
            _volumeLock.Wait();
            try
            {
                SendVolumesFiltered(sender, e);
            }
            finally
            {
                _volumeLock.Release();
            }
        }

        private void SendVolumesRaw(object sender, NewContinuousDataEventArgs e)
        {
            
            try
            {
                if (e == null || e.DataArray == null)
                {
                    return;
                }

                // Get left volume from data array
                currentRow = e.DataArray.GetLength(0) - 1;
                // Uses only the last row. Each value has 1.0 subtracted before Convert.ToInt32
                // rounds it, so 151.4 becomes 150. An array with zero rows gives a row index of
                // -1, and the resulting exception is caught and logged.
                leftVol = Convert.ToInt32(e.DataArray[currentRow, (int)Settings.RawEnum.CHAMBER1VOLUME] - 1.0);
                rightVol = Convert.ToInt32(e.DataArray[currentRow, (int)Settings.RawEnum.CHAMBER2VOLUME] - 1.0);

                // The baseline is the total volume minus the tidal volume of the last row, each
                // reduced by 1 and rounded first. Halving it below uses integer division, so 301
                // gives 150 per side.
                int baselinevol = Convert.ToInt32(e.DataArray[currentRow, (int)Settings.RawEnum.TOTALVOLUME] - 1.0) - Convert.ToInt32(e.DataArray[currentRow, (int)Settings.RawEnum.TIDALVOLUME] - 1.0);

                // Ensure lungme has a bag to be inflated (note 1.0  in operator means 1.0 liter!)
                if (PEEP > 0.5)
                {
                    leftVol -= (baselinevol / 2);
                    rightVol -= (baselinevol / 2);
                }

                // When RightMainstem is set, the left side receives no volume.
                if (Convert.ToBoolean(MainHandler.BridgeClient.RightMainstem))
                {
                    leftVol = 0;
                }

                if (leftVol < 0)
                {
                    leftVol = 0;
                }
                if (rightVol < 0)
                {
                    rightVol = 0;
                }

                // Send to Lungman:
                Int32 volT = leftVol << 16;
                // Left volume sits in the upper 16 bits and right in the lower 16: left 200 and
                // right 150 give 200 × 65536 + 150 = 13107350.
                MainHandler.BridgeClient.SetVolume(volT | rightVol);

            }
            catch (System.Exception ex)
            {
                MainHandler.ASLLogger.Log("Volumes Handler Raw", $"Error {ex}");
            }
        }


        //--------------------------------------------------------------------------------------
        public void SendVolumesFiltered(object sender, NewContinuousDataEventArgs e)
        {

            try
            {
                if (e == null)
                {
                    Console.WriteLine("Null Event in Volumes");
                    return;
                }

                // A null array or zero NewValues means there is nothing to send, so SetVolume is
                // not called.
                if (e?.DataArray == null || e.NewValues == 0)
                {
                    return;
                }

                int biggestVolumeSum = 0;
                int volumeSum = 0;

                int biggestVolume = 0;
                int halfBaseline = 0;
                // Every row in the array is processed, not only the new ones, and each row passes
                // through the moving average in order.
                for (int i = 0; i < e.DataArray.GetLength(0); i++)
                {
                    // Get left and right volumes from data array
                    leftVol = Convert.ToInt32(e.DataArray[i, 3]);
                    rightVol = Convert.ToInt32(e.DataArray[i, 4]);

                    // Ensure lungme has a bag to be inflated (note 1.0  in operator means 1.0 liter!)
                    halfBaseline = Convert.ToInt32(baselineVolume / 2);
                    if (PEEP > 0.5)
                    {
                        leftVol -= halfBaseline;
                        rightVol -= halfBaseline;
                    }

                    if (Convert.ToBoolean(MainHandler.BridgeClient.RightMainstem))
                    {
                        leftVol = 0;
                    }

                    if (leftVol < 0) leftVol = 0;
                    if (rightVol < 0) rightVol = 0;
                    
                    // Drops the oldest sample and adds the newest; starting from a queue of zeros,
                    // a new left volume of 100 averages to 33.
                    lq.Dequeue();
                    lq.Enqueue(leftVol);
                    rq.Dequeue();
                    rq.Enqueue(rightVol);
                    

                    // Make int type:
                    leftVol = Convert.ToInt32(lq.Average());
                    rightVol = Convert.ToInt32(rq.Average());
                    // Send to Lungman:
                   
                    Int32 packedVolumes = leftVol << 16 | rightVol;
                    // The row with the largest averaged left-plus-right sum is the one sent.
                    // Because the test is strictly greater, the earliest row wins a tie, and if
                    // every sum is 0 the value 0 is sent.
                    volumeSum = leftVol + rightVol;

                    if (volumeSum > biggestVolumeSum)
                    {
                        biggestVolumeSum = volumeSum;
                        biggestVolume = packedVolumes;
                    }

                }

                // One SetVolume call per event, carrying only that peak row.
                MainHandler.BridgeClient.SetVolume(biggestVolume);

            }
            catch (System.Exception ex)
            {
                MainHandler.ASLLogger.Log("Volumes Handler", $"Error {ex}\n\n{ex.StackTrace}");
            }
        }

        private void GetPEEPValues(object sender, NewBreathByBreathDataEventArgs e)
        {
            // Takes the PEEP and baseline columns of the breath data; an array with fewer than 11
            // entries throws here, outside any try block.
            PEEP = e.DataArray[(int)Settings.BreathByBreathEnum.PEEP];
            baselineVolume = e.DataArray[(int)Settings.BreathByBreathEnum.BASELINEVOL];
        }
    }
}

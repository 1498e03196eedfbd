using IngMar.SDK.DataModels.ASLData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ASLConnector
{
    /// <summary>
    /// Contains info about a value.
    /// </summary>
    public class DataInfo
    {
        /// <summary>
        /// The name of that value.
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// The unit of that value as a string. EG: "l/min".
        /// </summary>
        public readonly string Unit;

        /// <summary>
        /// The index of that value from ValueLabel.
        /// </summary>
        public readonly byte ValueNumber;

        /// <summary>
        /// Creates a new DataInfo.
        /// </summary>
        /// <param name="name">The name of that value.</param>
        /// <param name="unit">The unit of that value as a string. EG: "l/min".</param>
        /// <param name="valueNumber">The index of that value from ValueLabel.</param>
        public DataInfo(string name, string unit, byte valueNumber)
        {
            this.Name = name;
            this.Unit = unit;
            this.ValueNumber = valueNumber;
        }
    }

    /// <summary>
    /// Class containing a boolean list containing what values should be processed. Also handles some handy methods for reducing allocations and workload down the chain.
    /// </summary>
    public class ToProcessHandler
    {
        /// <summary>
        /// Invariant: _toProcess[v] is true exactly while _dependants[v] lists at least one thread.
        /// </summary>
        private bool[] _toProcess;
        /// <summary>
        /// Per value number, the thread IDs subscribed to it. A thread appears at most once per
        /// value.
        /// </summary>
        private List<int>[] _dependants;
        /// <summary>
        /// Per thread, the value numbers it requested, in request order. This is used by
        /// ReturnOrder.
        /// </summary>
        private Dictionary<int, List<byte>> _orders;

        private bool hasDataInfo = true;

        /// <summary>
        /// Equals the number of true entries in _toProcess.
        /// </summary>
        private short _neededColumns;
        /// <summary>
        /// Maps a value number to its output column, or -1 when the value is not processed. Columns
        /// follow ascending value number.
        /// </summary>
        private short[] _positionMap;

        /// <summary>
        /// A list containing DataInfo for the values that are used.
        /// </summary>
        private List<DataInfo> _dataInfo;


        private NumericValues _fullDataInfo;

        /// <summary>
        /// Invoked when the ToProcess list has changed.
        /// </summary>
        public event EventHandler? ChangeEvent;

        private void OnChangeEvent(EventArgs e)
        {
            ChangeEvent?.Invoke(this, e);
        }

        /// <summary>
        /// A bool list containing what values need to be calulcated.
        /// </summary>
        public bool[] ToProcess { get { return _toProcess; } }

        /// <summary>
        /// A list that outputs the index of a valuenumber in list with neededvalues.
        /// </summary>
        public short[] PositionMap { get { return _positionMap; } }

        /// <summary>
        /// Tells how many columns are needed if the data is to be returned in matrixform.
        /// </summary>
        public short NeededColumns { get { return _neededColumns; } }

        /// <summary>
        /// Handy list of DataInfo for optimization.
        /// </summary>
        public List<DataInfo> DataInfo { get { return _dataInfo; } }

        /// <summary>
        /// Tells how many needed columns are calc depending on it.
        /// </summary>
        public List<int>[] Dependants { get { return _dependants; } }

        /// <summary>
        /// Initializes a new ToProcessHandler, from a maximum number of values.
        /// </summary>
        /// <param name="NumValues">Maximum number of values.</param>
        public ToProcessHandler(byte NumValues, NumericValues? FullDataInfo)
        {
            // Without full data info, no names or units are available for DataInfo entries.
            if (FullDataInfo == null)
            {
                hasDataInfo = false;
            }

            _fullDataInfo = FullDataInfo;

            _toProcess = new bool[NumValues];
            _dependants = new List<int>[NumValues];
            _orders = new Dictionary<int, List<byte>>();

            _positionMap = new short[NumValues];
            _dataInfo = new List<DataInfo>(NumValues);
            for (int i = 0; i < NumValues; i++)
            {
                _dependants[i] = new List<int>();
                _positionMap[i] = -1;
            }
        }

        /// <summary>
        /// Adds a single value to the list of used values, for a given thread ID.
        /// </summary>
        /// <param name="ValueNumber">The value number to add.</param>
        /// <param name="ThreadID">The thread ID for which you want to request the add.</param>

        public void Addvalue(ushort ValueNumber, int ThreadID)
        {
            // All subscription changes happen under the shared data mutex. ChangeEvent handlers
            // run while it is still held.
            DataHandler.DataMutex.WaitOne();

            try
            {
                // A repeated request from the same thread changes nothing.
                if (!_dependants[ValueNumber].Contains(ThreadID))
                {
                    _dependants[ValueNumber].Add(ThreadID);
                    if (!_toProcess[ValueNumber])
                    {
                        _toProcess[ValueNumber] = true;
                        _dataInfo.Add(new DataInfo(_fullDataInfo?.name[ValueNumber],
                                       _fullDataInfo?.unit[ValueNumber],
                                       (byte)ValueNumber));
                        // Sorting by value number keeps column order the same as the order in which
                        // the filter writes columns. The map is then rebuilt from that order.
                        _dataInfo = _dataInfo.OrderBy(x => x.ValueNumber).ToList();

                        for (byte i = 0; i < _dataInfo.Count; i++)
                        {
                            PositionMap[_dataInfo[i].ValueNumber] = i;
                        }
                        _neededColumns++;
                        OnChangeEvent(EventArgs.Empty);
                    }
                    // Recorded only for a new thread-value pair, so each order holds a value once per
                    // thread.
                    AddToOrder(ThreadID, (byte)ValueNumber);
                }
            }
            finally
            {
                DataHandler.DataMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Adds all values in the array to the list of used values, for a given thread ID.
        /// </summary>
        /// <param name="ValueNumbers">An array with valuenumbers.</param>
        /// <param name="ThreadID">The thread ID for which you want to request the add.</param>
        public void Addvalues(byte[] ValueNumbers, int ThreadID)
        {
            DataHandler.DataMutex.WaitOne();
            try
            {
                for (byte i = 0; i < ValueNumbers.Length; i++)
                {
                    byte new_val_nr = ValueNumbers[i];
                    if (!_dependants[new_val_nr].Contains(ThreadID))
                    {
                        _dependants[new_val_nr].Add(ThreadID);
                        if (!_toProcess[new_val_nr])
                        {
                            _toProcess[new_val_nr] = true;
                            _dataInfo.Add(new DataInfo(_fullDataInfo?.name[new_val_nr],
                                            _fullDataInfo?.unit[new_val_nr],
                                            new_val_nr));
                            _dataInfo = _dataInfo.OrderBy(x => x.ValueNumber).ToList();
                            for (byte j = 0; j < _dataInfo.Count; j++)
                            {
                                PositionMap[_dataInfo[j].ValueNumber] = j;
                            }
                            _neededColumns++;
                        }
                        AddToOrder(ThreadID, new_val_nr);
                    }
                }
                // Raised once per batch, even when no value was newly added.
                OnChangeEvent(EventArgs.Empty);
            }
            finally
            {
                DataHandler.DataMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Removes a single value from the list of used values, for a given thread ID.
        /// </summary>
        /// <param name="ValueNumber">The valuenumber to remove.</param>
        /// <param name="ThreadID">The thread ID for which you want to request the remove.</param>
        public void RemoveValue(ushort ValueNumber, int ThreadID)
        {
            DataHandler.DataMutex.WaitOne();
            try
            {
                // Removing a thread that is not subscribed does nothing.
                if (_dependants[ValueNumber].Remove(ThreadID))
                {
                    RemoveFromOrder(ThreadID, (byte)ValueNumber);
                }
                if (_dependants[ValueNumber].Count == 0 && _toProcess[ValueNumber])
                {
                    _toProcess[ValueNumber] = false;
                    // Columns after the removed one shift left by one. This must run before the
                    // removed entry is set to -1, because the comparison reads its old position.
                    for (int i = 0; i < _positionMap.Length; i++)
                    {
                        if (_positionMap[i] > _positionMap[ValueNumber])
                        {
                            _positionMap[i]--;
                        }
                    }
                    _dataInfo.RemoveAll(x => x.ValueNumber == ValueNumber);
                    _positionMap[ValueNumber] = -1;
                    _neededColumns--;
                    OnChangeEvent(EventArgs.Empty);
                }
            }
            finally
            {
                DataHandler.DataMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Completely removes all subscriptions to the ToProcess values for a given thread ID.
        /// </summary>
        /// <param name="ThreadID">The threadID for witch you want to remove.</param>
        public void RemoveAll(int ThreadID)
        {
            // Processes every value in turn, so positions are shifted again after each removal.
            DataHandler.DataMutex.WaitOne();
            try
            {
                for (int i = 0; i < _dependants.Length; i++)
                {
                    _dependants[i].Remove(ThreadID);
                    if (_dependants[i].Count == 0 && _toProcess[i])
                    {
                        _toProcess[i] = false;
                        for (int j = 0; j < _positionMap.Length; j++)
                        {
                            if (_positionMap[j] > _positionMap[i])
                            {
                                _positionMap[j]--;
                            }
                        }

                        _dataInfo.RemoveAll(x => x.ValueNumber == i);
                        _positionMap[i] = -1;
                        _neededColumns--;
                    }
                }
                _orders.Remove(ThreadID);
                OnChangeEvent(EventArgs.Empty);
            }
            finally
            {
                DataHandler.DataMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Adds the requested value number and thread ID to the orders list. This list allows us to keep track of which threads requested which valuenumber how often.
        /// </summary>
        /// <param name="ThreadID">The threadID for witch you want to add.</param>
        /// <param name="ValueNumber">A given valueNumber.</param>
        private void AddToOrder(int ThreadID, byte ValueNumber)
        {
            // Creates the per-thread list on that thread's first request.
            if (_orders.ContainsKey(ThreadID))
            {
                _orders[ThreadID].Add(ValueNumber);
            }
            else
            {
                _orders.Add(ThreadID, new List<byte>() { ValueNumber });
            }
        }

        /// <summary>
        /// Removes a valueNumber from the orders list based on its threadID.
        /// </summary>
        /// <param name="ThreadID">The threadId for witch you want to remove.</param>
        /// <param name="ValueNumber">The valueNumber that you want to remove.</param>
        private void RemoveFromOrder(int ThreadID, byte ValueNumber)
        {
            // Deletes one occurrence. A thread's entry disappears once its list is empty.
            _orders[ThreadID].Remove(ValueNumber);
            if (_orders[ThreadID].Count == 0)
            {
                _orders.Remove(ThreadID);
            }
        }

        /// <summary>
        /// Returns either the Mapped or unmapped order for a given threadID.
        /// </summary>
        /// <param name="ThreadID">The threadID for witch you want to retrieve this.</param>
        /// <param name="unmapped">Boo indicating if the returned order should be unmapped.</param>
        public byte[] ReturnOrder(int ThreadID, bool unmapped = false)
        {
            // Throws KeyNotFoundException for a thread with no recorded order.
            byte[] result = new byte[_orders[ThreadID].Count];
            if (unmapped)
            {
                for (byte i = 0; i < result.Length; i++)
                {
                    result[i] = _orders[ThreadID][i];
                }
            }
            else
            {
                for (byte i = 0; i < result.Length; i++)
                {
                    // The mapped form gives each requested value's column index in the output
                    // matrix, in the thread's request order.
                    result[i] = (byte)_positionMap[_orders[ThreadID][i]];
                }
            }

            return result;
        }
    }
}

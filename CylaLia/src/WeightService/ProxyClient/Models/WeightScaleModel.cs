/*
 * Represents one weight scale: descriptive properties, its device, its settings and a read status
 * that routes incoming readings. Device readings arrive through OnScaleDataReaded, which forwards
 * them to the hub via WeightManager.proxyClient in ContinuedRead mode and buffers them in
 * StabileWeightRead mode for GetStabileWeight to average. Requests are enqueued with AddToQueue;
 * each operation then waits, while a stable read is running, until its own ID is at the head of
 * the queue, performs its device call and dequeues one element. GetStabileWeight switches status
 * temporarily and restores the previous mode when it finishes or times out.
 */
using CylaLia.ProcessForce.WeightScaleBase;
using CylaLia.Gateway.Plugin.Interfaces.Models.Weight;
using CylaLia.WeightService.ProxyClient.Models;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CylaLia.WeightService.ProxyClient.Models
{
    public class WeightScaleModel
    {
        #region Properties
        /// <summary>
        /// Readings collected during a stable read; written by OnScaleDataReaded and averaged by
        /// GetStabileWeight under a lock on this list, then cleared after each average.
        /// </summary>
        private List<WeightEvArgs> stabileWeightResult = new List<WeightEvArgs>();
        /// <summary>
        /// None, ContinuedRead or StabileWeightRead; OnScaleDataReaded routes each reading on this
        /// value, and the request methods change it.
        /// </summary>
        public Status status;

        /// <summary>
        /// Pending requests in arrival order; the wait loops compare the head's ID with the
        /// caller's ID.
        /// </summary>
        ConcurrentQueue<QueueElem> requestQueue = new ConcurrentQueue<QueueElem>();

        private string _id;
        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _Localization;
        public string Localization
        {
            get
            {
                return _Localization;
            }
            set
            {
                _Localization = value;
            }
        }

        private string _Barcode;
        public string Barcode
        {
            get
            {
                return _Barcode;
            }
            set
            {
                _Barcode = value;
            }
        }

        private string _Name;
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        private string _Tolerance;
        public string Tolerance
        {
            get
            {
                return _Tolerance;
            }
            set
            {
                _Tolerance = value;
            }
        }

        private string _Range;
        public string Range
        {
            get
            {
                return _Range;
            }
            set
            {
                _Range = value;
            }
        }

        private string _RangeFrom;
        public string RangeFrom
        {
            get
            {
                return _RangeFrom;
            }
            set
            {
                // Null or empty values are ignored and keep the previous bound; otherwise Range is
                // rebuilt, e.g. RangeFrom "0" with RangeTo "30" gives "0-30", and with no RangeTo
                // it is just "0". A value set directly on Range is replaced by the next bound set.
                if (!string.IsNullOrEmpty(value))
                {
                    _RangeFrom = value;
                    if (!string.IsNullOrEmpty(_RangeTo))
                    {
                        _Range = _RangeFrom + "-" + _RangeTo;
                    }
                    else
                    {
                        _Range = _RangeFrom;
                    }
                }
            }
        }

        private string _RangeTo;
        public string RangeTo
        {
            get
            {
                return _RangeTo;
            }
            set
            {
                // Mirrors RangeFrom: with no RangeFrom, Range becomes the upper bound alone.
                if (!string.IsNullOrEmpty(value))
                {
                    _RangeTo = value;
                    if (!string.IsNullOrEmpty(_RangeFrom))
                    {
                        _Range = _RangeFrom + "-" + _RangeTo;
                    }
                    else
                    {
                        _Range = _RangeTo;
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to 900; the setter clamps values to 60..7200, so 30 becomes 60 and 10000
        /// becomes 7200.
        /// </summary>
        private int _sessionLifeTime = 900;

        public int SessionLifeTime
        {
            get
            {
                return _sessionLifeTime;
            }
            set
            {
                _sessionLifeTime = value;
                if (_sessionLifeTime < 60)
                {
                    _sessionLifeTime = 60;
                }
                if (_sessionLifeTime > 7200)
                {
                    _sessionLifeTime = 7200;
                }
            }
        }

        /// <summary>
        /// Starts at construction time and is refreshed on every device reading in
        /// OnScaleDataReaded.
        /// </summary>
        private DateTime _lastRecorderMessageDate = DateTime.Now;
        public DateTime LastRecorderMessageDate
        {
            get
            {
                return _lastRecorderMessageDate;
            }
            set
            {
                _lastRecorderMessageDate = value;
            }
        }

        public CylaLia.ProcessForce.WeightScaleBase.WeightScale device;
        public ObservableCollection<WeightScaleSetting> parameters { get; set; }
        #endregion

        #region Methods
        public async void StartContRead(string queueElemID)
        {
            QueueElem elem = new QueueElem();
            // elem starts as a fresh QueueElem, so the first test uses its default ID; the loop
            // spins only while a stable read runs, peeking the queue head each pass, and ends when
            // the head's ID matches or the status leaves StabileWeightRead. On an empty queue
            // TryPeek yields null, so elem?.ID is null.
            while (status == Status.StabileWeightRead && queueElemID != elem?.ID)
            {
                requestQueue.TryPeek(out elem);
            }
            // Continuous read is started only if it is not already enabled.
            if (!device.IsContiniousReadEnabled())
            {
                device.StartContiniousRead();
            }
            status = Status.ContinuedRead;
            // Removes the queue head, ending this request's turn.
            requestQueue.TryDequeue(out elem);
        }

        public async void Tare(string queueElemID)
        {
            QueueElem elem = new QueueElem();
            while (status == Status.StabileWeightRead && queueElemID != elem?.ID)
            {
                requestQueue.TryPeek(out elem);
            }
            // The loop can end with a stable read still running when this request reached the
            // head; the tare is then not sent to the device.
            if (status != Status.StabileWeightRead)
            {
                device.Tare();
            }
            requestQueue.TryDequeue(out elem);
        }

        public async void Zero(string queueElemID)
        {
            QueueElem elem = new QueueElem();
            while (status == Status.StabileWeightRead && queueElemID != elem?.ID)
            {
                requestQueue.TryPeek(out elem);
            }
            // As in Tare, zeroing is not sent while a stable read is running.
            if (status != Status.StabileWeightRead)
            {
                device.Zero();
            }
            requestQueue.TryDequeue(out elem);
        }
        public CustomWeightScaleSettings GetSettingsFromParameter()
        {
            CustomWeightScaleSettings setting = new CustomWeightScaleSettings();

            // parameters must be set; each entry becomes a WeightScale-scoped setting with the
            // same name and value, in collection order.
            foreach (WeightScaleSetting parameter in parameters)
            {
                setting.Parameters.Add(new CustomWeightScaleSetting() { Scope = SettingScope.WeightScale, Name = parameter.Name, Value = parameter.Value });
            }

            return setting;

        }
        public void OnScaleDataReaded(object sender, WeightEvArgs arg)
        {
            ProxyClient.logger.Log(LogLevel.Trace, $"Start OnScaleDataReaded {ID} {Name}: {arg.NetWeight}");

            LastRecorderMessageDate = DateTime.Now;
            // With status None a reading only refreshes LastRecorderMessageDate.
            if (status == Status.ContinuedRead)
            {
                WeightManager.proxyClient.SendMessageToHub(arg, ID);
            }
            else if (status == Status.StabileWeightRead)
            {
                lock (stabileWeightResult)
                    stabileWeightResult.Add(arg);
                ProxyClient.logger.Log(LogLevel.Trace, $"Add to stabileWeightResult {ID} {Name} :{arg.NetWeight}");
            }
            ProxyClient.logger.Log(LogLevel.Trace, $"End OnScaleDataReaded {ID} {Name} :{arg.NetWeight}");
        }

        /// <summary>
        /// Switches to stable mode, blocks until at least one reading has been buffered (10 s at
        /// most), then returns the average and restores the previous status.
        /// </summary>
        public async Task<WeightMeasurement> GetStabileWeight(string queueElemID)
        {
            QueueElem elem = new QueueElem();
            while (status == Status.StabileWeightRead && queueElemID != elem?.ID)
            {
                requestQueue.TryPeek(out elem);
            }
            // Saved so the earlier mode returns afterwards, e.g. ContinuedRead resumes forwarding
            // readings to the hub.
            Status memstatus = status;
            // Status is switched before the device is told to change mode, so readings that follow
            // are buffered rather than forwarded.
            status = Status.StabileWeightRead;
            if (!device.IsContiniousReadEnabled())
            {
                device.StartContiniousRead();
            }
            device.ChangeToGetStabileWeigth();

            ProxyClient.logger.Log(LogLevel.Trace, "Wait for stabile weight");
            // Polls every 100 ms, blocking the thread until the device sends a reading. A scale
            // silent for more than 10 seconds counts as dropped, as in WeightManager's check: the
            // request ends with a TimeoutException and the scale goes back to its status.
            var waitUntil = DateTime.Now.AddSeconds(10);
            while (stabileWeightResult.Count < 1)
            {
                if (DateTime.Now > waitUntil)
                {
                    status = memstatus;
                    requestQueue.TryDequeue(out elem);
                    throw new TimeoutException($"No reading from scale {ID} {Name}");
                }
                Thread.Sleep(100);
            }
            ProxyClient.logger.Log(LogLevel.Trace, "End wait for stabile weight");
            WeightMeasurement ret = new WeightMeasurement();
            // Readings from the device thread are added under the same lock.
            lock (stabileWeightResult)
            {
                // Serial number, unit and time come from the first buffered reading; gross, net
                // and tare weights are averaged over all of them, e.g. net readings 10.0 and 10.2
                // give 10.1. Clearing leaves the buffer empty for the next request.
                ret.SerialNo = stabileWeightResult[0].SerialNo;
                ret.UoM = stabileWeightResult[0].UoM;
                ret.TimeSignature = stabileWeightResult[0].TimeSignature;
                ret.GrossWeight = (float)stabileWeightResult.Average(p => p.GrossWeight);
                ret.NetWeight = (float)stabileWeightResult.Average(p => p.NetWeight);
                ret.TarWeight = (float)stabileWeightResult.Average(p => p.TarWeight);
                stabileWeightResult.Clear();
            }
            status = memstatus;
            requestQueue.TryDequeue(out elem);
            return ret;
        }

        public async void StopContRead(string queueElemID)
        {
            QueueElem elem = new QueueElem();
            while (status == Status.StabileWeightRead && queueElemID != elem?.ID)
            {
                requestQueue.TryPeek(out elem);
            }
            // Stops the device only if continuous read is on; with status None later readings only
            // refresh the timestamp.
            if (device.IsContiniousReadEnabled())
            {
                device.StopContiniousRead();
            }
            status = Status.None;
            requestQueue.TryDequeue(out elem);
        }

        internal void AddToQueue(QueueElem qElem)
        {
            // A request's ID must be enqueued for the wait loops to find it; an operation whose ID
            // is never enqueued keeps waiting until the stable read ends.
            requestQueue.Enqueue(qElem);
        }
        #endregion
    }
}

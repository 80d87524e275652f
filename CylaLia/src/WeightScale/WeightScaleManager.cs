/*
 * Holds the known weight scales and the one that is selected, and keeps the live weight handlers
 * attached to whichever scale is selected. The manager keeps its own list of handlers, separate
 * from the scale. When ChangeWeightScale switches scales, it detaches that list from the old scale
 * and attaches it to the new one, so subscribers survive the switch. Scales are looked up by the
 * ComponentUniqueIUD of their WeightScaleInfoAttribute, compared case-insensitively.
 * DeviceSettings pairs a device id with its custom settings for serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cylalia.WeightScale
{
    using CylaLia.ProcessForce.WeightScaleBase;

    /// <summary>
    /// Settings of a single device
    /// </summary>
    [Serializable]
    public class DeviceSettings
    {

        /// <summary>
        /// Id of Device
        /// </summary>
        public string deviceID { get; set; }

        /// <summary>
        /// Custom Settings
        /// </summary>
        public CustomWeightScaleSettings settings { get; set; }

        /// <summary>
        /// constructor with params
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="settings"></param>
        public DeviceSettings(string deviceID,
                              CustomWeightScaleSettings settings)
        {
            this.deviceID = deviceID;
            this.settings = settings;
        }

        /// <summary>
        /// no params constructor
        /// </summary>
        public DeviceSettings()
        {
            this.deviceID = null;
            this.settings = null;
        }

    }
    /// <summary>
    /// Controler for WeightScale Plugin
    /// </summary>
    public class WeightScaleManager
    {
        private WeightScale _selectedWeightScale;
        private List<WeightScale> _weightScales;
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Handlers registered through AddEvent, kept even while no scale is selected. This list is
        /// the source used to rewire handlers after each scale switch.
        /// </summary>
        private List<WeightReaded> events = new List<WeightReaded>();

        /// <summary>
        /// Constructor
        /// </summary>
        public WeightScaleManager()
        {
            // The constructor only sets an empty list, so the caller must assign scales before
            // ChangeWeightScale can select one.
            WeightScales = new List<WeightScale>();
        }

        public WeightScale SelectedWeightScale
        {
            get
            {
                return _selectedWeightScale;
            }

            private set
            {
                _selectedWeightScale = value;
            }
        }

        /// <summary>
        /// ALL WeightScales
        /// </summary>
        public List<WeightScale> WeightScales
        {
            get
            {
                return _weightScales;
            }
            set
            {
                _weightScales = value;
            }
        }

        /// <summary>
        /// Change Scales
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <param name="settings"></param>
        public void ChangeWeightScale(string uniqueID, CustomWeightScaleSettings settings)
        {
            // For the first selection, settings are applied before the stored handlers are
            // attached. When a later call switches scales, the handlers are attached first and
            // then the settings are applied. With no scale selected and an unknown id, control
            // falls to the final else branch and throws.
            if (SelectedWeightScale == null && IsWeightScaleExist(uniqueID))
            {
                var weightScale = GetWeightScale(uniqueID);
                SelectedWeightScale = weightScale;
                SelectedWeightScale.ChangeSettings(settings);
                InitScaleEvent();
            }
            else if (SelectedWeightScale != null)
            {
                // If the id is the one already selected, only the settings change and the handlers
                // stay as they are.
                if (SelectedWeightScale.WeightScaleInfoAttribute.ComponentUniqueIUD.Equals(uniqueID, StringComparison.CurrentCultureIgnoreCase))
                {
                    SelectedWeightScale.ChangeSettings(settings);
                }
                else
                {
                    if (IsWeightScaleExist(uniqueID))
                    {
                        // For example, with handlers h1 and h2 stored and A selected, switching to
                        // B disposes A, removes h1 and h2 from A.DataReaded, selects B, adds h1
                        // and h2 to B, and then applies the settings. The events list itself is
                        // never cleared during this.
                        var newSelected = GetWeightScale(uniqueID);
                        SelectedWeightScale.Dispose();
                        ClearScaleEvents();
                        SelectedWeightScale = newSelected;
                        InitScaleEvent();
                        SelectedWeightScale.ChangeSettings(settings);
                    }
                    else
                    {
                        logger.Error("Null weight scale");
                        throw new Exception("Null weight scale");
                    }
                }
            }
            else
            {
                logger.Error("Null weight scale");
                throw new Exception("null weight scale");
            }
        }
        /// <summary>
        /// Test if WeightScale Exist
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <returns></returns>
        public bool IsWeightScaleExist(string uniqueID)
        {
            if (WeightScales != null)
            {
                // Throws instead of returning false when WeightScales is null.
                return WeightScales.Any(p => p.WeightScaleInfoAttribute.ComponentUniqueIUD.Equals(uniqueID, StringComparison.CurrentCultureIgnoreCase));
            }
            else
            {
                logger.Error("Null weight scale");
                throw new Exception("null weight scale");
            }
        }
        /// <summary>
        /// Get Weight Scale by ID
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <returns></returns>
        public WeightScale GetWeightScale(string uniqueID)
        {
            // First throws InvalidOperationException when no scale matches. ChangeWeightScale
            // therefore checks IsWeightScaleExist before calling it.
            if (WeightScales != null)
                return WeightScales.First(p => p.WeightScaleInfoAttribute.ComponentUniqueIUD.Equals(uniqueID, StringComparison.CurrentCultureIgnoreCase));
            else
            {
                logger.Error("Null weight scale");
                throw new Exception("null weight scale");
            }
        }

        /// <summary>
        /// Invols after change WeightScale, Set Live Events
        /// </summary>
        private void InitScaleEvent()
        {
            // Expects SelectedWeightScale to be already set. Each stored handler is added exactly
            // once.
            foreach (var item in events)
            {
                SelectedWeightScale.DataReaded += item;
            }
        }

        /// <summary>
        /// Add Live weight Event
        /// </summary>
        /// <param name="d"></param>
        public void AddEvent(WeightReaded d)
        {
            // Duplicates are detected by delegate equality, meaning the same target and method,
            // and they throw. With no scale selected, the handler is only stored and gets attached
            // at the next selection.
            if (SelectedWeightScale != null)
            {
                if (!events.Contains(d))
                {
                    SelectedWeightScale.DataReaded += d;
                    events.Add(d);
                }
                else
                {
                    logger.Error("Event already exist");
                    throw new Exception("Event already exist");
                }
            }
            else
            {
                if (!events.Contains(d))
                    events.Add(d);
                else
                {
                    logger.Error("Event already exist");
                    throw new Exception("Event already exist");
                }
            }
        }

        /// <summary>
        /// Remove Event
        /// </summary>
        /// <param name="d"></param>
        public void RemoveEvent(WeightReaded d)
        {
            // An unknown handler throws, whether or not a scale is selected.
            if (SelectedWeightScale != null)
            {
                if (events.Contains(d))
                {
                    SelectedWeightScale.DataReaded -= d;
                    events.Remove(d);
                }
                else
                {
                    logger.Error("Event isn't exist");
                    throw new Exception("Event isn't exist");
                }
            }
            else
            {
                if (events.Contains(d))
                    events.Remove(d);
                else
                {
                    logger.Error("Event isn't exist");
                    throw new Exception("Event isn't exist");
                }
            }
        }

        /// <summary>
        /// Remove All weight Live Events
        /// </summary>
        public void RemoveAllEvents()
        {
            // Detaches the handlers from the current scale if there is one, then forgets them all,
            // so a later scale switch attaches nothing.
            if (SelectedWeightScale != null)
            {
                foreach (var item in events)
                {
                    SelectedWeightScale.DataReaded -= item;
                }
            }
            events.Clear();
        }

        #region Helper Functions
        /// <summary>
        /// Clear all Bing Event from WeightScale
        /// </summary>
        void ClearScaleEvents()
        {
            // Unlike RemoveAllEvents, this keeps the events list so the handlers can be reattached
            // to the next scale. It assumes SelectedWeightScale is not null, which holds at its
            // only call site.
            foreach (var item in events)
            {
                SelectedWeightScale.DataReaded -= item;
            }
        }
        
        #endregion
    }
}

/*
 * Abstract base for a scale driver: each public method wraps a protected Internal* hook that a
 * subclass implements, first checking state (initialized, connected, continuous read active), then
 * logging, then turning a Result with non-warning errors into an exception. The expected order is
 * Initialize with settings while disconnected, then Connect, then Tare, Zero,
 * ChangeToGetStabileWeigth or continuous reading, and finally Dispose. The settings are held in
 * one private field, written by Initialize or ChangeSettings and reused by Reconnect. Every public
 * method except GetDeviceId logs any exception it sees and rethrows it unchanged.
 */
using System;
using NLog;
using CylaLia.ProcessForce.WeightScaleBase.Exceptions;


namespace CylaLia.ProcessForce.WeightScaleBase
{
    /// <summary>
    /// WeightScale.
    /// </summary>
    public abstract class WeightScale
    {
        /// <summary>
        /// Null until Initialize succeeds or ChangeSettings accepts new settings; outside code
        /// reads it only through the Settings property.
        /// </summary>
        CustomWeightScaleSettings _settings;
        /// <summary>
        /// Settings
        /// </summary>
        public CustomWeightScaleSettings Settings { get { return _settings; } }

        #region Internal

        /// <summary>
        /// Each hook returns a Result whose Success is true when it holds no non-warning Error. The
        /// public wrappers treat false as a failure, while the Is* hooks use Success as their
        /// yes/no answer.
        /// </summary>
        protected abstract Result InternalIsConnected();
        protected abstract Result InternalConnect();
        protected abstract Result InternalDisconnect();
        /// <summary>
        /// May return null; GetDefaultSettings then hands back a new empty settings object instead.
        /// </summary>
        protected abstract CustomWeightScaleSettings InternalGetDefaultSettings();
        protected abstract Result InternalInitialize(CustomWeightScaleSettings settings);
        protected abstract Result InternalIsInitialized();
        protected abstract string InternalGetDeviceId();
        protected abstract Result InternalChangeToGetStabileWeigth();
        protected abstract Result InternalTare();
        protected abstract Result InternalZero();
        protected abstract Result InternalIsContiniousReadEnabled();
        protected abstract Result InternalStartContiniousRead();
        protected abstract Result InternalStopContiniousRead();
        protected abstract Result InternalDispose();
        protected abstract Result InternalSetDiagnosticMode(bool IsEnabled);
        /// <summary>
        /// Data readed event.
        /// </summary>
        public abstract event WeightReaded DataReaded;


        #endregion

        /// <summary>
        /// Called only by Initialize, after InternalInitialize has succeeded.
        /// </summary>
        private void SetSetting(CustomWeightScaleSettings settings)
        {
            logger.Trace("Start SetSetting");
            this._settings = settings;
            logger.Trace("Stop SetSetting");
        }


        /// <summary>
        /// Logger.
        /// </summary>
        public Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Informacja na temat wagi.
        /// </summary>
        public WeightScaleInfoAttribute WeightScaleInfoAttribute { get; set; }
        public WeightScaleInfo WeightScaleInfo { get; set; }

        public bool IsConnected()
        {
            try
            {
                // An exception from the hook is logged here and rethrown. Most public methods call
                // IsConnected inside their own try, so each enclosing catch logs the same
                // exception again.
                return this.InternalIsConnected().Success;
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public void Connect()
        {
            try
            {
                this.logger.Trace("Start Connect");
                // Connecting requires prior initialization, and connecting a second time throws
                // ConnectionException instead of being ignored.
                if (IsInitialized())
                {
                    if (!IsConnected())
                    {
                        var result = InternalConnect();
                        if (!result.Success)
                        {
                            // Result.ToString puts each error on its own line as "code.message". A
                            // null code gives an empty prefix, so an error with no code and the
                            // message Timeout becomes ".Timeout\n".
                            this.logger.Error(result.ToString());
                            // A failed hook raises a plain Exception here, while wrong state
                            // raises ConnectionException.
                            throw new Exception(result.ToString());
                        }
                    }
                    else
                    {
                        this.logger.Error("You are already connected.");
                        throw new ConnectionException("You are already connected.");
                    }
                }
                else
                {
                    this.logger.Error("Zainicjalizuj sterownik");
                    throw new Exception("Zainicjalizuj sterownik");
                }
                this.logger.Trace("End Connect");
            }
            catch (Exception ex)
            {
                // An error thrown inside the try is logged twice: once with its specific message
                // above, and once here together with the exception.
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public void Disconnect()
        {
            try
            {
                this.logger.Trace("Start Disconnect");
                if (IsInitialized())
                {
                    // Disconnecting while already disconnected throws ConnectionException; Dispose
                    // avoids this by checking IsConnected first.
                    if (IsConnected())
                    {
                        var result = this.InternalDisconnect();
                        if (!result.Success)
                        {
                            this.logger.Error(result.ToString());
                            throw new Exception(result.ToString());
                        }
                    }
                    else
                    {

                        this.logger.Error("You are already disconnected.");
                        throw new ConnectionException("You are already disconnected.");
                    }
                }
                else
                {
                    this.logger.Error("Zainicjalizuj sterownik");
                    throw new Exception("Zainicjalizuj sterownik");
                }
                this.logger.Trace("End Disconnect");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public CustomWeightScaleSettings GetDefaultSettings()
        {
            try
            {
                this.logger.Trace("Start GetDefaultSettings");
                var defaultParameter = InternalGetDefaultSettings();
                this.logger.Trace("End GetDefaultSettings");
                // A null from the hook is replaced with an empty settings object, so callers
                // always receive a non-null value.
                if (defaultParameter != null) return defaultParameter;
                else return new CustomWeightScaleSettings();
            }

            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public void ChangeSettings(CustomWeightScaleSettings settings)
        {
            try
            {
                this.logger.Trace("Start ChangeSettings");
                if (settings == null)
                {
                    this.logger.Error("Null settings.");
                    throw new SettingsException("Null settings.");
                }
                // True when no settings are held yet or the new list differs from the stored one.
                // Identical settings are skipped silently, so the device is not disconnected and
                // reconnected for nothing.
                if (ValidateSettings(settings))
                {
                    // The connection state is captured before Disconnect, so the scale is
                    // reconnected only if it was connected to begin with. The new settings are
                    // stored between the two calls, and InternalInitialize is not run for them.
                    bool connected = IsConnected();
                    if (connected)
                    {
                        Disconnect();
                    }
                    this._settings = settings;
                    if (connected)
                    {
                        Connect();
                    }
                }
                this.logger.Trace("End ChangeSettings");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        bool SettingsIsNull()
        {
            return this._settings == null;
        }
        bool IsDifferentSetting(CustomWeightScaleSettings settings)
        {
            if (this._settings == null) return true;
            // Parameters are compared by position: first the counts must match, then Name and
            // Value are compared case-insensitively using the current culture, and Scope must
            // match exactly. Reordering the same parameters counts as a change, so [A=1, B=2]
            // against [B=2, A=1] returns true at index 0.
            if (settings.Parameters.Count != _settings.Parameters.Count)
            {
                return true;
            }
            else
            {
                for (int i = 0; i < settings.Parameters.Count; i++)
                {
                    if (!settings.Parameters[i].Name.Equals(this._settings.Parameters[i].Name, StringComparison.CurrentCultureIgnoreCase) ||
                        !settings.Parameters[i].Value.Equals(this._settings.Parameters[i].Value, StringComparison.CurrentCultureIgnoreCase) || settings.Parameters[i].Scope != this._settings.Parameters[i].Scope)
                        return true;
                }
            }
            return false;
        }
        bool ValidateSettings(CustomWeightScaleSettings settings)
        {
            return SettingsIsNull() || IsDifferentSetting(settings);
        }
        public bool IsInitialized()
        {
            try
            {
                this.logger.Trace("Start IsInitialized");
                var result = InternalIsInitialized();
                this.logger.Trace("End IsInitialized");
                return result.Success;
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }

        }
        public void Initialize(CustomWeightScaleSettings settings)
        {
            try
            {
                this.logger.Trace("Start Initialize");
                if (settings == null)
                {
                    this.logger.Error("Complete the settings.");
                    throw new SettingsException("Complete the settings.");
                }
                // Initialization is allowed only while disconnected. Settings are stored only
                // after InternalInitialize succeeds, so a failed attempt keeps the previous
                // settings.
                if (!IsConnected())
                {
                    var result = InternalInitialize(settings);
                    if (!result.Success)
                    {
                        this.logger.Error(result.ToString());
                        throw new InitializationException(result.ToString());
                    }
                    this.SetSetting(settings);
                }
                else
                {
                    this.logger.Error("You are already connected.");
                    throw new ConnectionException("You are already connected.");
                }
                this.logger.Trace("End Initialize");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Not wrapped in try/catch, so an exception from InternalGetDeviceId reaches the caller
        /// without being logged here; IsInitialized still logs its own.
        /// </summary>
        public string GetDeviceId()
        {
            this.logger.Trace("Start GetDeviceId");
            if (!IsInitialized())
            {
                this.logger.Error("Device is not initialized.");
                throw new InitializationException("Device is not initialized.");

            }
            this.logger.Trace("End GetDeviceId");
            // The "End" trace above is written before this hook runs, so it does not mean the ID
            // was read.
            return InternalGetDeviceId();
        }

        public void ChangeToGetStabileWeigth()
        {
            try
            {
                this.logger.Trace("Start ChangeToGetStabileWeigth");
                // Tare, Zero and this mode switch follow the same pattern: they require a
                // connection, run the hook, and turn a failed Result into a WeightModeException.
                if (IsConnected())
                {
                    var result = InternalChangeToGetStabileWeigth();
                    if (!result.Success)
                    {
                        this.logger.Error(result.ToString());
                        throw new WeightModeException(result.ToString());
                    }
                }
                else
                {
                    this.logger.Error("You are not connected.");
                    throw new ConnectionException("You are not connected.");
                }
                this.logger.Trace("End ChangeToGetStabileWeigth");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public void Tare()
        {
            try
            {
                this.logger.Trace("Start Tare");
                if (IsConnected())
                {
                    var result = InternalTare();
                    if (!result.Success)
                    {
                        this.logger.Error(result.ToString());
                        throw new WeightModeException(result.ToString());
                    }
                }
                else
                {
                    this.logger.Error("You are not connected.");
                    throw new ConnectionException("You are not connected.");
                }
                this.logger.Trace("End Tare");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public void Zero()
        {
            try
            {
                this.logger.Trace("Start Zero");
                if (IsConnected())
                {
                    var result = InternalZero();
                    if (!result.Success)
                    {
                        this.logger.Error(result.ToString());
                        throw new WeightModeException(result.ToString());
                    }
                }
                else
                {
                    this.logger.Error("You are not connected.");
                    throw new ConnectionException("You are not connected.");
                }
                this.logger.Trace("End Zero");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public void StartContiniousRead()
        {
            try
            {
                this.logger.Trace("Start StartContiniousRead");
                // IsContiniousReadEnabled throws ConnectionException when disconnected, so
                // starting also requires a connection. Starting a second time throws
                // WeightModeException.
                if (!IsContiniousReadEnabled())
                {
                    var result = InternalStartContiniousRead();
                    if (!result.Success)
                    {
                        this.logger.Error(result.ToString());
                        throw new WeightModeException(result.ToString());
                    }
                }
                else
                {
                    this.logger.Error("This mode is already active.");
                    throw new WeightModeException("This mode is already active.");
                }
                this.logger.Trace("End StartContiniousRead");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }

        public bool IsContiniousReadEnabled()
        {
            try
            {
                if (IsConnected())
                {
                    // The hook's Success is read as "continuous read is on", not as whether the
                    // query itself worked.
                    return InternalIsContiniousReadEnabled().Success;
                }
                else
                {
                    this.logger.Error("You are not connected.");
                    throw new ConnectionException("You are not connected.");

                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public void StopContiniousRead()
        {
            try
            {
                this.logger.Trace("Start StopContiniousRead");
                if (IsContiniousReadEnabled())
                {
                    var result = InternalStopContiniousRead();
                    if (!result.Success)
                    {
                        this.logger.Error(result.ToString());
                        // A failed stop raises a plain Exception, while a failed start raises
                        // WeightModeException.
                        throw new Exception(result.ToString());
                    }
                }
                else
                {
                    this.logger.Error("This mode is not active.");
                    throw new WeightModeException("This mode is not active.");
                }
                this.logger.Trace("End StopContiniousRead");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.logger.Trace("Start Dispose");
                // Teardown runs in order: stop continuous reading, then disconnect, then
                // InternalDispose. InternalDispose runs even when the scale is not connected, and
                // the stored settings are kept, which Reconnect depends on.
                if (IsConnected())
                {
                    if (IsContiniousReadEnabled())
                    {
                        StopContiniousRead();
                    }
                    Disconnect();
                }
                var result = InternalDispose();
                if (!result.Success)
                {
                    this.logger.Error(result.ToString());
                    throw new WeightModeException(result.ToString());
                }
                this.logger.Trace("End Dispose");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
        public void Reconnect()
        {
            try
            {
                this.logger.Trace("Start Reconnect");
                // Dispose has to come first because Initialize refuses to run while connected. If
                // no settings were ever stored, Initialize receives null and throws
                // SettingsException.
                this.Dispose();
                this.Initialize(this.Settings);
                this.Connect();
                this.logger.Trace("End Reconnect");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Ustaw tryb diagnostyczny.
        /// </summary>
        /// <param name="IsEnabled"></param>
        public void SetDiagnosticMode(bool IsEnabled)
        {
            try
            {
                this.logger.Trace("Start set diagnostic mode");
                // Runs without checking initialization or connection; any state checks are left to
                // the hook.
                var result = InternalSetDiagnosticMode(IsEnabled);
                if (!result.Success)
                {
                    this.logger.Error(result.ToString());
                    throw new WeightModeException(result.ToString());
                }

                this.logger.Trace("End set diagnostic mode");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
                throw;
            }
        }
    }
}

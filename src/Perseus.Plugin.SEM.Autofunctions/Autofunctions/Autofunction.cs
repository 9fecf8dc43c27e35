/*
 * Abstract base for autofunctions whose settings are of type T. It holds the serialized settings,
 * a microscope handle, a progress value that notifies on change, and a cooperative abort flag.
 * Subclasses implement Start and ResetSettings, call AbortIfRequested at points where stopping is
 * possible, and may override ReturnResultData, which GetResultData exposes to callers. Abort may
 * be called from another thread while Start runs.
 */
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Plugin.SEM.Autofunctions
{
    [DataContract(IsReference = true)]
    public abstract class Autofunction<T> : IAutofunction
        where T : IAutofunctionSettings
    {
        /// <summary>
        /// Set by Abort, possibly from another thread, and read by the running Start through
        /// AbortIfRequested. It is volatile so the worker sees the write.
        /// </summary>
        private volatile bool shouldAbort;

        protected const double screenWidthPx = 1920;  // px
        protected const double hVForHVWDModulatorThreshold = 3000; // V

        /// <summary>
        /// Only the settings are a data member, so progress, the microscope and the abort flag are
        /// not serialized. IsReference keeps object identity within the serialized graph.
        /// </summary>
        [DataMember]
        private T settings;
        private double progress;
        private readonly IMicroscope salMicroscope;

        public enum ReturnResult
        {
            OK, // the autofunction changed parameters
            Ready, // the autofunction has sensed default state, so it did not changed any parameter
            Abort, // the autofunction execution was aborted from outside the manager (aka. Stop button pressed)
            Exception, // the autofunction thrown some exception
            Fail // the executed autofunction did not able to finished well (no exception thrown)
        }


        public abstract AutofunctionResult Start(int referenceDisplayIndex, IList<int> selectedDisplays, BeamType beamType, bool runsOnTileset);

        public abstract void ResetSettings();

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public Autofunction(IMicroscope salMicroscope)
        {
            this.salMicroscope = salMicroscope;
        }

        public T Settings
        {
            get
            {
                return settings;
            }
            set
            {
                settings = value;
            }
        }

        /// <summary>
        /// Explicit implementation that hands out the same settings object through the non-generic
        /// ISettings view.
        /// </summary>
        AutoFunctionLibrarySem.Interfaces.Settings.ISettings IAutofunction.Settings
        {
            get { return settings; }
        }

        public double Progress
        {
            get
            {
                return progress;
            }

            set
            {
                // The event fires only on a real change, so assigning the same value twice raises
                // it once.
                if (progress != value)
                {
                    progress = value;
                    OnProgressChanged();
                }
            }
        }

        protected void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs(Progress));
        }

        protected IMicroscope Microscope => salMicroscope;

        public virtual void Abort()
        {
            shouldAbort = true;
        }

        protected void AbortIfRequested()
        {
            if (shouldAbort)
            {
                // The flag is cleared before throwing, so one Abort cancels one run, and a later
                // Start does not see a stale request.
                shouldAbort = false;
                throw new AbortException("Autofunction aborted.");
            }
        }

        public object GetResultData()
        {
            return ReturnResultData();
        }

        /// <summary>
        /// By default an autofunction has no result data, and GetResultData returns null.
        /// </summary>
        protected virtual object ReturnResultData()
        {
            return null;
        }
    }
}

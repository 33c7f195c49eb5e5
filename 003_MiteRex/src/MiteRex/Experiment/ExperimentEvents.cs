/*
 * Relays experiment progress to subscribers through seven events, each fired by a matching virtual
 * Invoke method that passes this object as sender with a string or bool payload. When no handler
 * is subscribed, raising an event does nothing, so callers need no checks of their own.
 */
using CameraLib;
using AForge.Video.DirectShow;
using System;
using System.Timers;
using System.Windows.Controls;

namespace MiteRex.Experiment
{
    public class ExperimentEvents
    {
        public event EventHandler<string> ExperimentInfoUpdate;
        public virtual void InvokeExperimentInfoUpdate(string Update)
        {
            ExperimentInfoUpdate?.Invoke(this, Update);
        }

        public event EventHandler<string> MinorUpdate;
        public virtual void InvokeMinorUpdate(string Update)
        {
            MinorUpdate?.Invoke(this, Update);
        }
        public event EventHandler<bool> ExperimentComplete;
        public virtual void InvokeCompleteUpdate(bool CompleteOK)
        {
            ExperimentComplete?.Invoke(this, CompleteOK);
        }
        public event EventHandler<bool> ExperimentPaused;
        public virtual void InvokePauseUpdate(bool CompleteOK)
        {
            ExperimentPaused?.Invoke(this, CompleteOK);
        }
        public event EventHandler<string> ExperimentError;
        public virtual void InvokeErrorUpdate(string Error)
        {
            // Completion is raised with true before the error text is sent, so ExperimentComplete
            // handlers run ahead of ExperimentError handlers for the same failure.
            InvokeCompleteUpdate(true);
            ExperimentError?.Invoke(this, Error);
        }
        public event EventHandler<string> ExperimentStatusUpdate;
        public virtual void InvokeStatusUpdate(string StatusUpdate)
        {
            ExperimentStatusUpdate?.Invoke(this, StatusUpdate);
        }
        public event EventHandler<string> ExperimentSectionUpdate;
        public virtual void InvokeSectionUpdate(string StatusUpdate)
        {
            ExperimentSectionUpdate?.Invoke(this, StatusUpdate);
        }
    }

   
}

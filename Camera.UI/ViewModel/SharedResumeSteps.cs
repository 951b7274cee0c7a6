/*
 * Holds a bundle of public delegate fields: state checks, waits, reload, launch, sleep, logging
 * and retirement callbacks, filled in by whoever creates it. Nothing in the class invokes them. A
 * field left unset stays null, so calling it throws NullReferenceException.
 */
using System;

#pragma warning disable

namespace Camera.UI.ViewModel
{
    internal sealed class SharedResumeSteps
    {
        public Action Settle;
        public Func<bool> IsDisposed;
        public Func<bool> IsSuspended;
        public Func<int> CurrentSequence;
        public Func<bool> IsLaunched;
        public Func<int, Func<bool>, bool> WaitForSettledDisplays;
        public Func<int, int, bool> ReloadAndPrepare;
        public Action<int, int, Func<bool>> WaitForPorts;
        public Action<int> Launch;
        public Action<int> AfterLaunch;
        public Action<int> Sleep;
        public Action<string> Info;
        public Action<string, Exception> Warn;
        public Action<string, Exception> Error;
        public Action Retired;
    }
}

// Stand-in for Eto.Forms (not served here): the application object, running work on the UI thread through Windows Forms.
using System;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    public class Application
    {
        // A hidden control made on the constructing (UI) thread; Invoke and BeginInvoke go through its handle.
        readonly SWF.Control _invoker = new SWF.Control();

        public Application()
        {
            _invoker.CreateControl();
            GC.KeepAlive(_invoker.Handle);
            Instance = this;
        }

        public static Application Instance { get; private set; }

        // Runs the action on the UI thread and waits for it; inline when already there.
        public void Invoke(Action action)
        {
            if (_invoker.InvokeRequired) _invoker.Invoke(action);
            else action();
        }

        // Queues the action to run on the UI thread later.
        public void AsyncInvoke(Action action) => _invoker.BeginInvoke(action);
    }
}

// Stand-in for RhinoCommon (Rhino, a CAD host, is not served here): commands and plug-ins as BrateLin uses them.
using System;
using System.IO;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// Run always passes RunMode.Interactive, even when the typed name began with a hyphen;
        /// Rhino runs such a command as Scripted.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        private PersistentSettings _settings;

        // Settings live in a file per plug-in under the user's application data.
        private string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoStandIn", "PlugIns", GetType().Assembly.GetName().Name + ".settings");

        public PersistentSettings Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = new PersistentSettings();
                    _settings.Read(SettingsPath);
                }
                return _settings;
            }
        }

        public void SaveSettings() => Settings.Write(SettingsPath);

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}

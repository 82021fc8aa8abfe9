// Stand-in for RhinoCommon (Rhino, a CAD host, is not served here): dockable panels, each shown in a window
// titled by its caption. An Eto control goes in through its native control, a Windows Forms control as it is.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        internal class Registration
        {
            public Type PanelType;
            public string Caption;
            public object Panel;
            public Form Window;
        }

        internal static readonly List<Registration> Registered = new List<Registration>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            if (Registered.All(r => r.PanelType.GUID != panelType.GUID))
            {
                Registered.Add(new Registration { PanelType = panelType, Caption = caption });
            }
        }

        public static void OpenPanel(Guid panelId) => Open(Find(panelId));

        public static bool IsPanelVisible(Guid panelId) => Find(panelId)?.Window?.Visible == true;

        private static Registration Find(Guid panelId) => Registered.FirstOrDefault(r => r.PanelType.GUID == panelId);

        // Creates the panel once; shows it, or brings its window forward.
        internal static object Open(Registration registration)
        {
            if (registration == null) return null;
            registration.Panel = registration.Panel ?? Activator.CreateInstance(registration.PanelType);
            if (registration.Window != null)
            {
                registration.Window.Activate();
                return registration.Panel;
            }

            var native = registration.Panel is Eto.Forms.Control eto ? eto.NativeControl : (Control)registration.Panel;
            native.Dock = DockStyle.Fill;
            var window = new Form { Text = registration.Caption, Width = 440, Height = 900 };
            window.Controls.Add(native);
            window.FormClosed += (_, __) =>
            {
                window.Controls.Remove(native); // the panel outlives its window
                registration.Window = null;
            };
            registration.Window = window;
            window.Show();
            return registration.Panel;
        }
    }
}

// Stand-in for the host program's plug-in loader, and its start: load the plug-in's dll, give it its
// Host, open the Payment window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using OpenDentBusiness;

namespace OpenDental
{
    public static class Plugins
    {
        public static readonly List<PluginBase> Loaded = new List<PluginBase>();

        /// <summary>Creates the dll's PluginBase subclass, gives it its Host and keeps it for the hooks.</summary>
        public static PluginBase Load(string dllPath, Form host)
        {
            Assembly assembly = Assembly.LoadFrom(dllPath);
            Type type = assembly.GetExportedTypes().First(t => typeof(PluginBase).IsAssignableFrom(t) && !t.IsAbstract);
            PluginBase plugin = (PluginBase)Activator.CreateInstance(type);
            plugin.Host = host;
            Loaded.Add(plugin);
            return plugin;
        }

        /// <summary>Calls every plug-in at a hook; a hook that throws goes to that plug-in's HookException.</summary>
        public static bool HookAddCode(object sender, string hookName, params object[] parameters)
        {
            bool handled = false;
            foreach (PluginBase plugin in Loaded)
            {
                try
                {
                    handled |= plugin.HookAddCode(sender, hookName, parameters);
                }
                catch (Exception e)
                {
                    plugin.HookException(e);
                }
            }
            return handled;
        }
    }

    public static class Program
    {
        /// <summary>Usage: OpenDental.exe [path to OpenDentalPoyntPlugin.dll]; the default is beside this exe.</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            string dllPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenDentalPoyntPlugin.dll");
            Plugins.Load(dllPath, new FormOpenDental());
            Application.Run(new FormPayment());
        }
    }
}

// Stand-in for the host program's business layer (OpenDentBusiness): the plug-in base class and the
// Payment that the Payment window saves. Only what the plug-in uses.
using System;
using System.Windows.Forms;

namespace OpenDentBusiness
{
    /// <summary>What the host program loads from a plug-in's dll.</summary>
    public abstract class PluginBase
    {
        /// <summary>The host's main window.</summary>
        public virtual Form Host { get; set; }

        /// <summary>Called at each named hook; true when the plug-in handled it.</summary>
        public abstract bool HookAddCode(object sender, string hookName, params object[] parameters);

        /// <summary>Called with the exception when a hook throws.</summary>
        public virtual void HookException(Exception e)
        {
        }
    }

    /// <summary>A payment as the Payment window saves it.</summary>
    public class Payment
    {
        public double PayAmt;
        public string PayType;
        public string PayNote;

        public override string ToString()
        {
            return "Payment saved: " + PayAmt.ToString("0.00") + " " + PayType + "\n" + PayNote;
        }
    }
}

using System.Windows.Forms;

namespace OpenDentalPoyntPlugin
{
    /// <summary>A dialog shown while connecting to the terminal.</summary>
    public class PoyntConnectionProgressDialog : Form
    {
    }
}

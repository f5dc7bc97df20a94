namespace OpenDentalPoyntPlugin.MoolahPaymentBridge.objects
{
    /// <summary>One of the terminal's log files, as its list names it.</summary>
    public class LogFile
    {
        public string id;
    }
}

namespace OpenDentalPoyntPlugin.MoolahPaymentBridge.objects
{
    /// <summary>A payment on the terminal; amount is in cents.</summary>
    public class MoolahPayment
    {
        public string reference_id;
        public int amount;
        public PaymentStatus status;
        public string method;
        public string approval_code;
        public string settlement_id;
        public string account_id;
    }
}

using OpenDentalPoyntPlugin.MoolahPaymentBridge.objects;

namespace OpenDentalPoyntPlugin.MoolahPaymentBridge
{
    /// <summary>
    /// The terminal's answer to a payment request: statusCode "SUCCESS", or one containing "BUSY"
    /// while it collects another payment, with the payment as data when it has one.
    /// </summary>
    public class PaymentBridgeResponse
    {
        public string statusCode;
        public string message;
        public MoolahPayment data;
    }
}

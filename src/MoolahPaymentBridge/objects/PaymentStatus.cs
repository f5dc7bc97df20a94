/*
 * Lists the states a terminal payment can report.
 */
namespace OpenDentalPoyntPlugin.MoolahPaymentBridge.objects
{
    public enum PaymentStatus
    {
        AUTHORIZED, CANCELLED, COMPLETED, FAILED, REFUNDED, VOIDED, DECLINED
    }
}

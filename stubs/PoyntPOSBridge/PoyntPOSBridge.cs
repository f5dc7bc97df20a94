// Stand-in for the older Poynt terminal SDK (namespace PoyntPOSBridge), which the plug-in declares but
// never creates: its types with the members Plugin.cs names, nothing more. No terminal answers it.
using System;
using PoyntPOSBridge.Models;

namespace PoyntPOSBridge
{
    public interface ILogger
    {
    }

    public class PoyntPOSFinder
    {
    }

    public class PoyntPOSApi
    {
        public AuthorizeSalesResponse AuthorizeSales(AuthorizeSalesRequest request)
        {
            throw new NotSupportedException("The older Poynt terminal SDK is not part of this build.");
        }
    }

    public class AuthorizeSalesRequest
    {
        public Payment Payment { get; } = new Payment();

        public static AuthorizeSalesRequest Create(int timeout, string currency, int amount)
        {
            AuthorizeSalesRequest request = new AuthorizeSalesRequest();
            request.Payment.Amount = amount;
            return request;
        }
    }

    public class AuthorizeSalesResponse
    {
        public bool TimedOut { get; set; }
        public Payment Payment { get; set; }
    }

}

// The payment's parts sit in a namespace of their own, so that Plugin.cs's Payment stays the host's.
namespace PoyntPOSBridge.Models
{
    public class Payment
    {
        public Order Order { get; } = new Order();
        public string ReferenceId { get; set; }
        public string Status { get; set; }
        public int Amount { get; set; }
        public Transaction[] Transactions { get; set; }
    }

    public class Order
    {
        public string Notes { get; set; }
    }

    public class Transaction
    {
        public FundingSource FundingSource { get; set; }
        public ProcessorResponse ProcessorResponse { get; set; }
    }

    public class FundingSource
    {
        public string Type { get; set; }
    }

    public class ProcessorResponse
    {
        public string ApprovalCode { get; set; }
    }
}

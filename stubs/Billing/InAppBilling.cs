// Stand-in for the Plugin.InAppBilling package (the phone's app-store billing), which is not
// served for plain net10.0. It has only the members the app calls. The store here never takes
// payment: a purchase fails with PaymentNotAllowed unless a test's own call sets TestPays.
namespace Plugin.InAppBilling
{
    /// <summary>
    /// Keeps a connected flag and a fixed list of three packs: product info and purchases throw
    /// BillingUnavailable until ConnectAsync, and product info silently drops unknown ids. Unlike
    /// the real plugin, no store or purchase screen is involved, and ConsumePurchaseAsync only
    /// checks the connection and a non-empty token.
    /// </summary>
    public enum ItemType { InAppPurchase, Subscription }

    public enum PurchaseState { Unknown, Purchased, Canceled, Failed }

    public enum PurchaseError
    {
        AppStoreUnavailable, BillingUnavailable, PaymentInvalid, PaymentNotAllowed, DeveloperError,
        UserCancelled, GeneralError
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public PurchaseError PurchaseError { get; }

        public InAppBillingPurchaseException(PurchaseError error, string message = null)
            : base(message ?? error.ToString()) => PurchaseError = error;
    }

    public class InAppBilling
    {
        // The store's price list for the packs the app sells.
        static readonly Dictionary<string, string> Prices = new()
        {
            ["regulations_10_pack"] = "$10.00",
            ["regulations_100_pack"] = "$90.00",
            ["regulations_500_pack"] = "$400.00",
        };

        bool connected;

        public Task<bool> ConnectAsync() { connected = true; return Task.FromResult(true); }

        public Task DisconnectAsync() { connected = false; return Task.CompletedTask; }

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType type, params string[] productIds)
        {
            if (!connected) throw new InAppBillingPurchaseException(PurchaseError.BillingUnavailable);
            return Task.FromResult(productIds.Where(Prices.ContainsKey)
                .Select(id => new InAppBillingProduct { ProductId = id, LocalizedPrice = Prices[id] }));
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType type, string obfuscatedAccountId,
            string obfuscatedProfileId, string subOfferToken)
        {
            if (!connected) throw new InAppBillingPurchaseException(PurchaseError.BillingUnavailable);
            if (!Prices.ContainsKey(productId)) throw new InAppBillingPurchaseException(PurchaseError.DeveloperError, "Unknown product " + productId);
            if (!CrossInAppBilling.TestPays) throw new InAppBillingPurchaseException(PurchaseError.PaymentNotAllowed);
            return Task.FromResult(new InAppBillingPurchase
            {
                ProductId = productId,
                PurchaseToken = Guid.NewGuid().ToString("N"),
                State = PurchaseState.Purchased,
            });
        }

        public Task<bool> ConsumePurchaseAsync(string productId, string purchaseToken)
            => Task.FromResult(connected && !string.IsNullOrEmpty(purchaseToken));
    }

    public static class CrossInAppBilling
    {
        static readonly InAppBilling current = new();

        public static bool IsSupported => true;

        public static InAppBilling Current => current;

        /// <summary>Set only by a test's own call: the store then takes payment.</summary>
        public static bool TestPays { get; set; }
    }
}

/*
 * Defines plain data holders for reseller sales, reseller payouts, access plans and landing-page
 * content. Every member is a public auto-property with no validation, so any code can read or
 * overwrite it. Only the sale and payout classes have constructors, which set default text values.
 */
namespace DordaNo
{
    /// <summary>
    /// One sale ties a reseller, identified by id, code and email, to a buyer, and carries the
    /// order amount and the commission amount as doubles.
    /// </summary>
    public class ResellerSaleItem
    {
        public string Id { get; set; }
        public string Date { get; set; }
        public string ResellerId { get; set; }
        public string ResellerCode { get; set; }
        public string ResellerEmail { get; set; }
        public string BuyerName { get; set; }
        public string BuyerEmail { get; set; }
        public string ProductName { get; set; }
        public double OrderAmount { get; set; }
        public double CommissionAmount { get; set; }
        public string PromoCode { get; set; }
        public string Source { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Sets the product name and status when the object is created, so a sale built without
        /// them still has both. An object initializer or a later assignment replaces these values.
        /// </summary>
        public ResellerSaleItem()
        {
            ProductName = "Jarvis AI Studio Desktop";
            Status = "Terverifikasi";
        }
    }

    public class ResellerPayoutItem
    {
        public string Id { get; set; }
        public string Date { get; set; }
        public string ResellerCode { get; set; }
        public string ResellerEmail { get; set; }
        public double Amount { get; set; }
        public string Method { get; set; }
        public string AccountNumber { get; set; }
        public string AccountName { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// A new payout starts with the status "Menunggu" until a caller assigns another status.
        /// </summary>
        public ResellerPayoutItem()
        {
            Status = "Menunggu";
        }
    }

    public class AccessPlanItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int DurationDays { get; set; }
        public string Tag { get; set; }
        public double NormalPrice { get; set; }
        /// <summary>
        /// The normal price and the price are stored separately, and nothing here checks how they
        /// relate.
        /// </summary>
        public double Price { get; set; }
        public string PurchaseUrl { get; set; }
        /// <summary>
        /// Perks is held as one string with no structure at this level.
        /// </summary>
        public string Perks { get; set; }
    }

    public class LandingImageItem
    {
        public string Id { get; set; }
        public string Slot { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Badge { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// SortOrder is a plain int that nothing here keeps unique or sorts on.
        /// </summary>
        public int SortOrder { get; set; }
    }

    public class LandingVideoItem
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string VideoUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        public int SortOrder { get; set; }
    }

    public class LandingFeatureItem
    {
        public string Id { get; set; }
        public string Icon { get; set; }
        public string Chip { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    public class LandingStepItem
    {
        /// <summary>
        /// The step number is kept as a string, not an int.
        /// </summary>
        public string Number { get; set; }
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
    }

    public class LandingFaqItem
    {
        public string Id { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
    }
}

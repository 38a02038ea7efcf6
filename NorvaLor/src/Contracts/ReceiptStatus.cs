namespace NorvaLor.Contracts
{
    /// <summary>The service's answer to a receipt; its names are Lists.Statuses.</summary>
    public enum ReceiptStatus { Accepted, Duplicate, Rejected, PendingReview }
}

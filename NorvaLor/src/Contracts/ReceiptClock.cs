namespace NorvaLor.Contracts
{
    /// <summary>What measured a receipt's time; its names are Lists.Clocks.</summary>
    public enum ReceiptClock { Ticks, Host }
}

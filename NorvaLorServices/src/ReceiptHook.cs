using NorvaLor.Contracts;

namespace NorvaLor.Services
{
    /// <summary>
    /// Where a finished run's receipt goes: into the outbox, sent at once, while the services
    /// are on. Assembler holds what every receipt of this session starts from (the course and
    /// challenge follow the place being ridden).
    /// </summary>
    public static class ReceiptHook
    {
        public static bool Enabled;
        public static ReceiptOutbox Outbox;
        public static readonly RunReceipt Assembler = new RunReceipt
        {
            CourseId = ServiceRules.Street,
            ChallengeId = ServiceRules.StreetChallenge,
            RulesVersion = ContractVersions.RulesVersion,
            Clock = ReceiptClock.Host,
        };

        public static void Record(RunReceipt r)
        {
            if (!Enabled || Outbox == null || r == null) return;
            Outbox.Add(r);
            _ = Outbox.Flush();
        }
    }
}

using System;

namespace NorvaLor.Contracts
{
    /// <summary>A record that breaks a rule, with the field it concerns.</summary>
    public sealed class ContractException : Exception
    {
        public readonly string Field;

        public ContractException(string field, string message)
            : base(string.IsNullOrEmpty(field) ? message : field + ": " + message)
        {
            // Field is never null, so a caller can compare it without a null check.
            Field = field ?? "";
        }

        /// <summary>Turns a "field: message" problem into an exception.</summary>
        public static ContractException FromProblem(string problem)
        {
            // Splits at the first ": ", matching how the constructor joins them: "a: b: c" gives
            // field "a" and message "b: c". A problem with no ": " gets an empty field.
            int colon = problem.IndexOf(": ", StringComparison.Ordinal);
            if (colon >= 0)
            {
                return new ContractException(problem.Substring(0, colon), problem.Substring(colon + 2));
            }

            return new ContractException("", problem);
        }
    }
}

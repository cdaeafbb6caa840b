/*
 * Data holders whose values can be set only at creation. PaymentDecision carries the cash, network
 * and transfer amounts, change, notes, and delivery and rental details. InvoiceType defaults to 1
 * and PaymentMethod to 2. PaymentLinkPaid carries an invoice's id and number.
 */
namespace TellaVia.App.Views.Sales.Modals
{
    public sealed class PaymentDecision
    {
        public decimal Cash { get; init; }
        public decimal Network { get; init; }
        public decimal Transfer { get; init; }
        public decimal Change { get; init; }
        public string? Reference { get; init; }
        public string? PublicNote { get; init; }
        public string? PrivateNote { get; init; }
        public string? DeliveryDate { get; init; }
        public string? Gateway { get; init; }
        public int DeliveryStatus { get; init; }
        public string? RentalDueDate { get; init; }
        public decimal RentalDeposit { get; init; }
        public int InvoiceType { get; init; } = 1;
        public int PaymentMethod { get; init; } = 2;
    }

    public sealed class PaymentLinkPaid
    {
        public long InvoiceId { get; init; }
        public string? Number { get; init; }
    }
}

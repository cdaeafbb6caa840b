using System.Globalization;
using System.Windows.Controls;
using TellaVia.App.Localization;
using TellaVia.Core.Printing;

namespace TellaVia.App.Views.Receipt;

/// <summary>One kitchen ticket: the section, the order, and each line with its quantity and note.</summary>
public partial class KitchenTicketView : UserControl
{
    public KitchenTicketView() => InitializeComponent();

    /// <summary>Fills the ticket in the kitchen's language.</summary>
    public void Bind(KitchenTicket ticket, string language)
    {
        var phrases = L.For(language);
        FlowDirection = phrases.Flow;
        SectionText.Text = string.IsNullOrWhiteSpace(ticket.Section) ? phrases["kitchen.ticket_title"] : ticket.Section;
        OrderText.Text = ticket.OrderNumber is { } order
            ? phrases["print.order_no"] + " " + order.ToString(CultureInfo.InvariantCulture) : "";
        TypeText.Text = OrderTypeLabel(phrases, ticket.OrderType) ?? "";
        MetaText.Text = ticket.Number + "  ·  " + ticket.At.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        LineList.ItemsSource = ticket.Lines;
    }

    /// <summary>The order type as the phrases say it; null for none or one they do not name.</summary>
    public static string? OrderTypeLabel(L phrases, string? orderType) => orderType switch
    {
        "takeaway" => phrases["sales.order_takeaway"],
        "dine_in" => phrases["sales.order_dine_in"],
        _ => null,
    };
}

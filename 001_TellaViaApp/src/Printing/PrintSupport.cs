/*
 * Two immutable records pair a type number or id with a label, and each ToString returns only the
 * label wherever the record is formatted as text.
 */
using System;
using System.Runtime.CompilerServices;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TellaVia.Core.Data.Entities;

namespace TellaVia.App.Printing;

public sealed record PrintTemplateChoice(int Type, string Label)
{
    public override string ToString() => Label;
}

public sealed record InvoicePrinterChoice(long Id, string Label, Printer Printer)
{
    public override string ToString() => Label;
}

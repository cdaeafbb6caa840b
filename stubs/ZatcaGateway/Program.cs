// Stand-in for ZATCA's e-invoicing gateway, reporting only (POST {base}/invoices/reporting/single).
// It checks what ZATCA checks that can be checked without ZATCA's keys: the Basic credentials of a
// known CSID (csids.json beside it), the API version, that invoiceHash is the base64 SHA-256 of
// the decoded invoice and that uuid is the invoice's cbc:UUID. It answers as ZATCA does and
// remembers what it accepted until it stops.
using TellaVia.Stubs.ZatcaGateway;

Gateway.Build(args).Run();

// Stand-in for the maker's platform that the till talks to through AlvirelApi: sign-in, the three
// sync groups, product pictures, customers, shifts, invoices with their print documents,
// PDFs and e-mails, coupons and loyalty points. It holds its data in memory, seeded from
// seed.json beside it (pictures from images/), and computes every answer from what it holds and
// what it is sent; nothing it answers is canned.
using TellaVia.Stubs.PlatformApi;

Platform.Build(args).Run();

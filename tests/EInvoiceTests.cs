/*
 * xUnit builds a new instance per test, so each test gets its own EInvoiceService on a fresh port,
 * with the phrase "secret" and one active registry code. Invoices sent in one test are therefore
 * never seen by another. log is a temporary file, and dir is an empty temporary directory for
 * saved invoices.
 */
using Xunit;

// The e-invoice jobs through Module1's entry points, against the e-invoice service stand-in.
public unsafe class EInvoiceTests
{
  readonly string url, log = Path.GetTempFileName(), dir = Directory.CreateTempSubdirectory().FullName;

  public EInvoiceTests()
  {
    int port = Erp.FreePort();
    new EInvoiceService(port, "secret", new[] { "10000001" });
    url = "http://127.0.0.1:" + port + "/";
  }

  int Status(string auth, string code) => Module1.CompanyStatusRequestOmniva(Erp.Str(url), Erp.Str(auth), Erp.Str(log), Erp.Str(code));

  int Send(string id, string date) => Module1.SendInvoiceOmniva(Erp.Str(url), Erp.Str("secret"), Erp.Str(log), Erp.Str("<?xml version=\"1.0\" encoding=\"UTF-8\"?><E_Invoice><Invoice invoiceId=\"" + id + "\"><InvoiceInformation><InvoiceDate>" + date + "</InvoiceDate></InvoiceInformation></Invoice></E_Invoice>"));

  [Fact]
  public void CompanyStatusOfListedAndOtherCompaniesAndWrongAuth()
  {
    Assert.Equal(1, Status("secret", "10000001"));
    Assert.Equal(0, Status("secret", "10000002"));
    Assert.Equal(-6, Status("wrong", "10000001"));
  }

  [Fact]
  public void SendingAcceptsAnInvoiceOnce()
  {
    Assert.Equal(1, Send("A-1", "2026-12-01"));
    // A repeated id draws the fault text "Document already received", which parseerror maps to
    // -64.
    Assert.Equal(-64, Send("A-1", "2026-12-01"));
  }

  [Fact]
  public void GetInvoiceOmnivaSavesTheInvoicesInThatStateOnce()
  {
    Send("A-1", "2026-12-01");
    Send("A-2", "2026-12-05");
    Assert.Equal(2, Module1.GetInvoiceOmniva(Erp.Str(url), Erp.Str("secret"), Erp.Str(dir), Erp.Str(log), 0));
    Assert.Contains("<InvoiceDate>2026-12-05</InvoiceDate>", File.ReadAllText(Path.Combine(dir, "A-2.xml")));
    Assert.True(File.Exists(Path.Combine(dir, "A-1.xml")));
    // The first call moved both invoices to state 1, so state 0 is now empty.
    Assert.Equal(0, Module1.GetInvoiceOmniva(Erp.Str(url), Erp.Str("secret"), Erp.Str(dir), Erp.Str(log), 0));
  }

  [Fact]
  public void GetBauwiseSavesTheInvoicesDatedOnOrAfterSince()
  {
    Send("A-1", "2026-11-30");
    Send("A-2", "2026-12-01");
    Assert.Equal(1, Module1.GetBauwise(Erp.Str(url), Erp.Str("secret"), Erp.Str(dir), Erp.Str(log), Erp.Str("2026-12-01")));
    Assert.Equal(new[] { Path.Combine(dir, "A-2.xml") }, Directory.GetFiles(dir));
  }
}

// Stand-in for the e-invoice operator's SOAP service and the Bauwise portal's invoice export.
// Answers CompanyStatusRequest (YES for the listed registry codes), EInvoiceRequest (keeps the
// invoice in state 0), BuyInvoiceExportRequest (the kept invoices in that state, then state 1)
// and InvoiceExportRequest (the kept invoices dated on or after since); faults as SOAP 1.1
// Faults with HTTP 500.
using System.Net;
using System.Xml.Linq;

public class EInvoiceService
{
  static readonly XNamespace soapenv = "http://schemas.xmlsoap.org/soap/envelope/";
  readonly string auth;
  readonly string[] companies;
  readonly Dictionary<string, XElement> invoices = new Dictionary<string, XElement>();
  readonly Dictionary<string, int> states = new Dictionary<string, int>();

  public EInvoiceService(int port, string auth, string[] companies)
  {
    this.auth = auth;
    this.companies = companies;
    LoopbackHttp.Serve(port, Serve);
  }

  void Serve(HttpListenerContext c)
  {
    string answer;
    try
    {
      lock (invoices)
        answer = Answer(XElement.Load(c.Request.InputStream).Element(soapenv + "Body").Elements().First());
    }
    catch (Exception e)
    {
      answer = Fault("soapenv:Client", e.Message);
    }
    if (answer.StartsWith("<soapenv:Fault"))
      c.Response.StatusCode = 500;
    c.Response.ContentType = "text/xml; charset=utf-8";
    c.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(new XElement(soapenv + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", soapenv), new XElement(soapenv + "Body", XElement.Parse(answer))).ToString()));
  }

  string Answer(XElement request)
  {
    if ((string) request.Element("authPhrase") != auth)
      return Fault("wsse:FailedAuthentication", "The security token could not be authenticated or authorized");
    string name = request.Name.LocalName;
    if (name == "CompanyStatusRequest")
      return "<CompanyStatusResponse><CompanyActive>" + (companies.Contains((string) request.Element("regNumber")) ? "YES" : "NO") + "</CompanyActive></CompanyStatusResponse>";
    if (name == "EInvoiceRequest")
    {
      XElement invoice = request.Elements().Last();
      string id = (string) invoice.Descendants("Invoice").First().Attribute("invoiceId");
      if (invoices.ContainsKey(id))
        return Fault("soapenv:Server", "Unknown error has occurred. Document already received.");
      invoices[id] = invoice;
      states[id] = 0;
      return "<EInvoiceResponse/>";
    }
    List<string> ids;
    if (name == "BuyInvoiceExportRequest")
    {
      ids = states.Keys.Where(id => states[id] == (int) request.Element("state")).ToList();
      ids.ForEach(id => states[id] = 1);
    }
    else if (name == "InvoiceExportRequest")
      ids = invoices.Keys.Where(id => string.CompareOrdinal((string) invoices[id].Descendants("Invoice").Elements("InvoiceInformation").Elements("InvoiceDate").First(), (string) request.Element("since")) >= 0).ToList();
    else
      return Fault("soapenv:Client", "Unknown request " + name);
    return new XElement(name.Replace("Request", "Response"), ids.Select(id => invoices[id])).ToString();
  }

  static string Fault(string code, string text) => new XElement(soapenv + "Fault", new XAttribute(XNamespace.Xmlns + "soapenv", soapenv), new XElement("faultcode", code), new XElement("faultstring", text)).ToString();
}

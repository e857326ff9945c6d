/*
 * Exposes e-invoice web-service calls to native callers: the sbyte* entry points turn their C
 * strings into managed strings and call the string overloads. Each overload hands soaprequest a
 * request name and one child element. soaprequest sets the shared logfilepath, wraps both in a
 * SOAP envelope, posts it through CallWebService and CreateWebRequest, and maps the reply to an
 * int through parseerror. The fetch calls then write each returned E_Invoice to a directory with
 * saveinvoices. Because logfilepath is static and shared, errorlog writes to whichever path the
 * latest soaprequest set.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

internal partial class Module1
{
  /// <summary>
  /// Reads each pointer as a null-terminated 8-bit string, then defers to the managed overload of
  /// the same name.
  /// </summary>
  internal static unsafe int CompanyStatusRequestOmniva(
    sbyte* _weburl,
    sbyte* _authstring,
    sbyte* _logfilepath,
    sbyte* companycode)
  {
    return Module1.CompanyStatusRequestOmniva(new string(_weburl), new string(_authstring), new string(_logfilepath), new string(companycode));
  }

  internal static unsafe int GetInvoiceOmniva(
    sbyte* _weburl,
    sbyte* _authstring,
    sbyte* _incoming_dir,
    sbyte* _logfilepath,
    int invoicestate)
  {
    return Module1.GetInvoiceOmniva(new string(_weburl), new string(_authstring), new string(_incoming_dir), new string(_logfilepath), invoicestate);
  }

  internal static unsafe int SendInvoiceOmniva(
    sbyte* _weburl,
    sbyte* _authstring,
    sbyte* _logfilepath,
    sbyte* _invoice)
  {
    return Module1.SendInvoiceOmniva(new string(_weburl), new string(_authstring), new string(_logfilepath), new string(_invoice));
  }

  internal static unsafe int GetBauwise(
    sbyte* _weburl,
    sbyte* _authstring,
    sbyte* _incoming_dir,
    sbyte* _logfilepath,
    sbyte* _since)
  {
    return Module1.GetBauwise(new string(_weburl), new string(_authstring), new string(_incoming_dir), new string(_logfilepath), new string(_since));
  }

  /// <summary>
  /// Logs a timestamp-only line, then parses with an empty function name, which turns off every
  /// named log entry below.
  /// </summary>
  internal static int parseerror(XmlDocument soapResponseXml)
  {
    Module1.errorlog("");
    return Module1.parseerror(soapResponseXml, "");
  }

  internal static int parseerror(XmlDocument soapResponseXml, string funcname)
  {
    try
    {
      // A missing faultstring gives a null node, so InnerXml throws; the empty catch lets that
      // case fall through to the faultcode checks.
      if (soapResponseXml.GetElementsByTagName("faultstring")[0].InnerXml == "Unknown error has occurred. Document already received.")
        return -64;
    }
    catch (Exception ex)
    {
    }
    XmlNodeList faultcodes = soapResponseXml.GetElementsByTagName("faultcode");
    if (faultcodes.Count == 1)
    {
      // Codes 70 and 64 return before the logging line, so these two faults never reach the log.
      if (faultcodes[0].InnerXml == "ns0:70")
        return 11;
      if (faultcodes[0].InnerXml == "ns0:64")
        return -64;
      // Every other fault with a single faultcode is logged together with the full reply.
      if (funcname.Length > 0)
        errorlog(funcname + ": ERP faultcode: " + faultcodes[0].InnerXml + "\n" + soapResponseXml.OuterXml.ToString() + "\n\n\n\n");
      // Maps "ns0:NN" to -NN for each listed NN; for example, "ns0:61" returns -61.
      if (faultcodes[0].InnerXml == "ns0:59")
        return -59;
      if (faultcodes[0].InnerXml == "ns0:60")
        return -60;
      if (faultcodes[0].InnerXml == "ns0:61")
        return -61;
      if (faultcodes[0].InnerXml == "ns0:62")
        return -62;
      if (faultcodes[0].InnerXml == "ns0:63")
        return -63;
      if (faultcodes[0].InnerXml == "ns0:65")
        return -65;
      if (faultcodes[0].InnerXml == "ns0:66")
        return -66;
      if (faultcodes[0].InnerXml == "ns0:67")
        return -67;
      if (faultcodes[0].InnerXml == "ns0:68")
        return -68;
      if (faultcodes[0].InnerXml == "ns0:71")
        return -71;
      if (faultcodes[0].InnerXml == "ns0:80")
        return -80;
      if (faultcodes[0].InnerXml == "ns0:90")
        return -90;
      if (faultcodes[0].InnerXml == "ns0:91")
        return -91;
      if (faultcodes[0].InnerXml == "wsse:InvalidSecurity")
        return -5;
      // Contains also matches prefixed forms such as "wsse:FailedAuthentication".
      if (faultcodes[0].InnerXml.Contains("FailedAuthentication"))
        return -6;
      try
      {
        if (funcname.Length > 0)
          Module1.errorlog(funcname + ": " + soapResponseXml.GetElementsByTagName("faultstring")[0].InnerXml);
      }
      catch (Exception ex)
      {
      }
      // Any faultcode not listed above gives -4.
      return -4;
    }
    // Without a fault, exactly one code element marks an error; zero or several code elements
    // count as success and return 0.
    XmlNodeList codes = soapResponseXml.GetElementsByTagName("code");
    if (codes.Count != 1)
      return 0;
    XmlNodeList infos = soapResponseXml.GetElementsByTagName("info");
    if (funcname.Length > 0)
    {
      if (infos.Count == 1)
        Module1.errorlog(funcname + ": " + codes[0].InnerXml + ": " + infos[0].InnerXml);
      else
        Module1.errorlog(funcname + ": " + codes[0].InnerXml);
    }
    if (codes[0].InnerXml == "101")
      return -101;
    if (codes[0].InnerXml == "102")
      return -102;
    if (codes[0].InnerXml == "105")
      return -105;
    // 110 gives -110; any other code gives -7.
    return !(codes[0].InnerXml == "110") ? -7 : -110;
  }

  /// <summary>
  /// Returns the reply body, or "" after logging when no usable reply came; statuscode is written
  /// only once an HTTP response exists.
  /// </summary>
  internal static unsafe string CallWebService(
    XmlDocument soapEnvelopeXml,
    string _url,
    int* statuscode)
  {
    HttpWebRequest httpWebRequest = null;
    WebResponse webResponse = null;
    try
    {
      try
      {
        httpWebRequest = Module1.CreateWebRequest(_url);
      }
      catch (Exception ex)
      {
        Module1.errorlog("CallWebService(): url loading error: " + ex.ToString());
        return "";
      }
      Stream requestStream = httpWebRequest.GetRequestStream();
      soapEnvelopeXml.Save(requestStream);
      requestStream.Close();
      try
      {
        webResponse = httpWebRequest.GetResponse();
      }
      catch (WebException ex)
      {
        // Failures with no HTTP response, such as timeouts or name lookup errors, end here.
        if (ex.Status != WebExceptionStatus.ProtocolError || ex.Response == null)
        {
          Module1.errorlog("Web error:: " + ex.Message.ToString());
          return "";
        }
        // An HTTP 500 is kept, because SOAP faults arrive with status 500 and their body must
        // still reach parseerror.
        webResponse = ex.Response;
        *statuscode = (int) (ex.Response as HttpWebResponse).StatusCode;
        if ((ex.Response as HttpWebResponse).StatusCode != HttpStatusCode.InternalServerError)
        {
          Module1.errorlog("Web error:: " + ex.Message.ToString());
          return "";
        }
      }
      string end = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
      *statuscode = (int) (webResponse as HttpWebResponse).StatusCode;
      return end;
    }
    catch (WebException ex)
    {
      Module1.errorlog("Web error: " + ex.Message.ToString());
    }
    finally
    {
      // Also runs on the early returns inside the inner catch, so a 4xx response is closed too.
      webResponse?.Close();
    }
    return "";
  }

  internal static HttpWebRequest CreateWebRequest(string url)
  {
    // These ServicePointManager settings apply to the whole process, not just this request.
    ServicePointManager.Expect100Continue = true;
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
    httpWebRequest.Accept = "text/xml";
    httpWebRequest.ContentType = "text/xml;charset=UTF-8";
    httpWebRequest.Method = "POST";
    httpWebRequest.UserAgent = "PribeNix_gateway/1.0.1";
    return httpWebRequest;
  }

  internal static void InsertSoapEnvelopeIntoWebRequest(
    XmlDocument soapEnvelopeXml,
    HttpWebRequest webRequest)
  {
    // Serialises the envelope straight into the request body stream.
    soapEnvelopeXml.Save(webRequest.GetRequestStream());
  }

  /// <summary>
  /// The log file that errorlog appends to; each e-invoice entry points it at its own logfilepath.
  /// </summary>
  internal static string logfilepath = "error.log";

  /// <summary>
  /// Lines are stamped as "yyyy-MM-dd HH:mm:ss message". Write failures are swallowed, so logging
  /// can never abort a call.
  /// </summary>
  internal static void errorlog(string message)
  {
    try
    {
      File.AppendAllText(Module1.logfilepath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n");
    }
    catch (Exception ex)
    {
    }
  }

  internal static int CompanyStatusRequestOmniva(
    string _weburl,
    string _authstring,
    string _logfilepath,
    string companycode)
  {
    XmlDocument response = null;
    // XElement escapes companycode, so the child arrives as "<regNumber>…</regNumber>" text.
    int num = Module1.soaprequest(_weburl, _authstring, _logfilepath, "CompanyStatusRequestOmniva", "CompanyStatusRequest", new System.Xml.Linq.XElement("regNumber", companycode).ToString(), ref response);
    if (num != 0)
      return num;
    // After a clean reply, a missing CompanyActive makes [0] null and the result 0. Only the text
    // "YES" gives 1.
    return response.GetElementsByTagName("CompanyActive")[0]?.InnerText == "YES" ? 1 : 0;
  }

  internal static int GetInvoiceOmniva(
    string _weburl,
    string _authstring,
    string _incoming_dir,
    string _logfilepath,
    int invoicestate)
  {
    XmlDocument response = null;
    // For example, invoicestate 3 becomes "<state>3</state>".
    int num = Module1.soaprequest(_weburl, _authstring, _logfilepath, "GetInvoiceOmniva", "BuyInvoiceExportRequest", new System.Xml.Linq.XElement("state", invoicestate).ToString(), ref response);
    if (num != 0)
      return num;
    // On success, returns the number of invoices saved, which may be 0.
    return Module1.saveinvoices(response, _incoming_dir, "GetInvoiceOmniva");
  }

  internal static int SendInvoiceOmniva(
    string _weburl,
    string _authstring,
    string _logfilepath,
    string _invoice)
  {
    XmlDocument response = null;
    int num = Module1.soaprequest(_weburl, _authstring, _logfilepath, "SendInvoiceOmniva", "EInvoiceRequest", _invoice, ref response);
    // Turns soaprequest's 0 into 1, so success is positive; _invoice must be well-formed XML with
    // one root, or it ends as -1.
    return num != 0 ? num : 1;
  }

  internal static int GetBauwise(
    string _weburl,
    string _authstring,
    string _incoming_dir,
    string _logfilepath,
    string _since)
  {
    XmlDocument response = null;
    int num = Module1.soaprequest(_weburl, _authstring, _logfilepath, "GetBauwise", "InvoiceExportRequest", new System.Xml.Linq.XElement("since", _since).ToString(), ref response);
    if (num != 0)
      return num;
    return Module1.saveinvoices(response, _incoming_dir, "GetBauwise");
  }

  /// <summary>
  /// Posts request (authPhrase, then the child given as XML text) in a SOAP envelope. Returns -1
  /// when no answer came, else what parseerror returns; the answer is left in response.
  /// </summary>
  internal static unsafe int soaprequest(
    string _weburl,
    string _authstring,
    string _logfilepath,
    string funcname,
    string request,
    string child,
    ref XmlDocument response)
  {
    // Set first, so every errorlog call made during this request goes to the caller's log file.
    Module1.logfilepath = _logfilepath;
    int statuscode = 0;
    string end;
    try
    {
      XmlDocument soapEnvelopeXml = new XmlDocument();
      // authPhrase is the only child at this point, so FirstChild below refers to it.
      soapEnvelopeXml.LoadXml("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><" + request + "><authPhrase/></" + request + "></soapenv:Body></soapenv:Envelope>");
      XmlNode requestNode = soapEnvelopeXml.GetElementsByTagName(request)[0];
      // InnerText escapes the auth string instead of parsing it as markup.
      requestNode.FirstChild.InnerText = _authstring;
      XmlDocument childXml = new XmlDocument();
      // The child is parsed in its own document and then imported, because a node from another
      // document can't be appended directly.
      childXml.LoadXml(child);
      requestNode.AppendChild(soapEnvelopeXml.ImportNode(childXml.DocumentElement, true));
      end = Module1.CallWebService(soapEnvelopeXml, _weburl, &statuscode);
      // "" means CallWebService has already logged the failure.
      if (end == "")
        return -1;
      response = new XmlDocument();
      // A reply that isn't XML throws here and is turned into -1 by the catch.
      response.LoadXml(end);
    }
    catch (Exception ex)
    {
      Module1.errorlog(funcname + ": " + ex.Message);
      return -1;
    }
    return Module1.parseerror(response, funcname);
  }

  /// <summary>
  /// Saves each E_Invoice of the answer as incoming_dir/invoiceId.xml; returns how many were saved,
  /// or -1 after logging when one can't be saved.
  /// </summary>
  internal static int saveinvoices(XmlDocument response, string _incoming_dir, string funcname)
  {
    int num = 0;
    try
    {
      // The list is live, but the answer document is never changed inside the loop.
      foreach (XmlElement invoice in response.GetElementsByTagName("E_Invoice"))
      {
        XmlDocument invoiceXml = new XmlDocument();
        // Importing into a fresh document makes E_Invoice the root of the saved file.
        invoiceXml.AppendChild(invoiceXml.ImportNode(invoice, true));
        // The file name comes from the first nested Invoice's invoiceId, so a repeated id
        // overwrites the earlier file. If no Invoice exists, the cast yields null and the access
        // throws.
        invoiceXml.Save(Path.Combine(_incoming_dir, ((XmlElement) invoice.GetElementsByTagName("Invoice")[0]).GetAttribute("invoiceId") + ".xml"));
        ++num;
      }
    }
    catch (Exception ex)
    {
      Module1.errorlog(funcname + ": " + ex.Message);
      // Files written before the failure stay on disk, but their count is lost.
      return -1;
    }
    return num;
  }
}

// Stand-in for the bank's gateway (https with a client certificate there, plain http here).
// POST /account-statement (camt.060) and POST /payment (pain.001) each queue one reply (camt.053,
// pain.002) under a new Message-Request-Id; GET /messages/next hands out the oldest queued reply,
// 204 when none; DELETE /messages/{Message-Response-Id} removes it, 404 when there is none.
using System.Net;
using System.Security;
using System.Xml.Linq;

public class BankGateway
{
  readonly List<string[]> queue = new List<string[]>(); // Message-Response-Id, Message-Request-Id, body

  public BankGateway(int port) => LoopbackHttp.Serve(port, c =>
  {
    try
    {
      lock (queue)
        Answer(c.Request, c.Response);
    }
    catch (Exception)
    {
      c.Response.StatusCode = 400;
    }
  });

  void Answer(HttpListenerRequest request, HttpListenerResponse response)
  {
    string path = request.HttpMethod + " " + request.Url.AbsolutePath;
    string body = new StreamReader(request.InputStream).ReadToEnd();
    string requestId = Guid.NewGuid().ToString();
    if (path == "POST /account-statement")
      Queue(requestId, "<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:camt.053.001.02\"><BkToCstmrStmt><GrpHdr><MsgId>" + requestId + "</MsgId><CreDtTm>" + DateTime.Now.ToString("s") + "</CreDtTm></GrpHdr><Stmt><Id>" + requestId + "</Id><FrToDt><FrDtTm>" + Value(body, "FrDt") + "T00:00:00</FrDtTm><ToDtTm>" + Value(body, "ToDt") + "T23:59:59</ToDtTm></FrToDt><Acct><Id><IBAN>" + Value(body, "IBAN") + "</IBAN></Id></Acct></Stmt></BkToCstmrStmt></Document>");
    else if (path == "POST /payment")
      Queue(requestId, "<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.002.001.03\"><CstmrPmtStsRpt><GrpHdr><MsgId>" + requestId + "</MsgId><CreDtTm>" + DateTime.Now.ToString("s") + "</CreDtTm></GrpHdr><OrgnlGrpInfAndSts><OrgnlMsgId>" + Value(body, "MsgId") + "</OrgnlMsgId><OrgnlMsgNmId>pain.001.001.03</OrgnlMsgNmId><GrpSts>ACCP</GrpSts></OrgnlGrpInfAndSts></CstmrPmtStsRpt></Document>");
    else if (path == "GET /messages/next" && queue.Count == 0)
      response.StatusCode = 204;
    else if (path == "GET /messages/next")
    {
      response.Headers["Message-Response-Id"] = queue[0][0];
      response.Headers["Message-Request-Id"] = queue[0][1];
      response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(queue[0][2]));
      return;
    }
    else if (!(request.HttpMethod == "DELETE" && queue.RemoveAll(m => "/messages/" + m[0] == request.Url.AbsolutePath) == 1))
      response.StatusCode = 404;
    if (response.StatusCode == 200 && request.HttpMethod == "POST")
      response.Headers["Message-Request-Id"] = requestId;
  }

  void Queue(string requestId, string reply) => queue.Add(new[] { Guid.NewGuid().ToString(), requestId, reply });

  // The first element of that local name in the request, escaped for the reply.
  static string Value(string xml, string name) => SecurityElement.Escape(XElement.Parse(xml).Descendants().First(e => e.Name.LocalName == name).Value);
}

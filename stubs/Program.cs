// Starts the stand-ins on 127.0.0.1. Settings, as name=value words (each stand-in starts when
// its port is given): einvoice=PORT auth=PHRASE companies=CODE,CODE bank=PORT sql=PORT db=FILE
Dictionary<string, string> s = args.Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
if (s.TryGetValue("einvoice", out string port))
{
  new EInvoiceService(int.Parse(port), s["auth"], s["companies"].Split(','));
  Console.WriteLine("e-invoice service: http://127.0.0.1:" + port + "/");
}
if (s.TryGetValue("bank", out port))
{
  new BankGateway(int.Parse(port));
  Console.WriteLine("bank gateway: http://127.0.0.1:" + port);
}
if (s.TryGetValue("sql", out port))
{
  new SqlServer(int.Parse(port), s["db"]);
  Console.WriteLine("SQL Server: Server=127.0.0.1," + port + ";User Id=sa;Password=x;Encrypt=false (rows in " + s["db"] + ")");
}
Thread.Sleep(Timeout.Infinite);

// What the two HTTP stand-ins share: a listener on 127.0.0.1 at port, answering each request on
// a background thread with answer, then closing the response.
static class LoopbackHttp
{
  public static void Serve(int port, Action<System.Net.HttpListenerContext> answer)
  {
    System.Net.HttpListener listener = new System.Net.HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    listener.Start();
    new Thread(() =>
    {
      while (true)
      {
        System.Net.HttpListenerContext c = listener.GetContext();
        answer(c);
        c.Response.Close();
      }
    }) { IsBackground = true }.Start();
  }
}

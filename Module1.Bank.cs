internal partial class Module1 {
    internal static unsafe int accountStatement(
      sbyte* host,
      sbyte* truststore,
      sbyte* password,
      sbyte* SQLconnectionString,
      sbyte* from,
      sbyte* to,
      sbyte* iban)
    {
      // Each pointer is read as a null-terminated byte string and copied into a managed string
      // before the call goes to the string overload, which returns that overload's status code
      // unchanged.
      return Module1.accountStatement(new string(host), new string(truststore), new string(password), new string(SQLconnectionString), new string(from), new string(to), new string(iban));
    }

    internal static unsafe int readResponse2sql(
      sbyte* host,
      sbyte* truststore,
      sbyte* password,
      sbyte* SQLconnectionString)
    {
      // Passing an empty requestIdToFind means no response normally matches, so the loop drains
      // the whole queue. With three queued messages, calls 1 to 3 each store and delete one, and
      // call 4 finds no Message-Response-Id and returns 3. An empty queue gives -2. It stops early
      // with 1 only if a Message-Request-Id header is empty.
      return Module1.readResponse2sql(new string(host), new string(truststore), new string(password), new string(SQLconnectionString), "", 1);
    }

    internal static unsafe int payment(
      sbyte* host,
      sbyte* truststore,
      sbyte* password,
      sbyte* SQLconnectionString,
      sbyte* xmlarve,
      sbyte* iban)
    {
      return Module1.payment(new string(host), new string(truststore), new string(password), new string(SQLconnectionString), new string(xmlarve), new string(iban));
    }

    /// <summary>
    /// Accepts the bank's certificate only when the platform found no SSL policy error at all: no
    /// name mismatch, no chain error and no missing certificate.
    /// </summary>
    internal static bool ValidateServerCertificate(
      object sender,
      System.Security.Cryptography.X509Certificates.X509Certificate certificate,
      System.Security.Cryptography.X509Certificates.X509Chain chain,
      System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    /// <summary>
    /// Records an outgoing request so that SqlUpdate can later attach its answer by RequestID. It
    /// returns 1 on success and 0 after logging any exception. Callers pass 1 for account
    /// statements and 2 for payments. SqlUpdate uses 3 for answers that have no matching row.
    /// </summary>
    internal static int SqlInsert(
      int liik,
      string RequestID,
      string connectionString,
      string iban)
    {
      try
      {
        using System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(connectionString);
        sqlConnection.Open();
        System.Data.SqlClient.SqlCommand sqlCommand = new System.Data.SqlClient.SqlCommand("INSERT INTO InfoSisse (Liik,Aeg,RequestID,iban) values (@liik,GETDATE(),@RequestID,@iban )", sqlConnection);
        sqlCommand.Parameters.Add("@liik", System.Data.SqlDbType.TinyInt);
        sqlCommand.Parameters["@liik"].Value = (object) liik;
        sqlCommand.Parameters.Add("@RequestID", System.Data.SqlDbType.Text);
        sqlCommand.Parameters["@RequestID"].Value = (object) RequestID;
        sqlCommand.Parameters.Add("@iban", System.Data.SqlDbType.Text);
        sqlCommand.Parameters["@iban"].Value = (object) iban;
        sqlCommand.ExecuteNonQuery();
        sqlConnection.Close();
        return 1;
      }
      catch (System.Exception ex)
      {
        Module1.errorlog("sql insert exception: " + ex.Message + "\r\nRequestID: " + RequestID + "\r\niban: " + iban + "\r\nliik: " + (object) liik);
        return 0;
      }
    }

    /// <summary>
    /// Stores a response text in every row whose RequestID matches and refreshes its time. It
    /// returns 1 on success and 0 after logging any exception, including one thrown by the fallback
    /// insert.
    /// </summary>
    internal static int SqlUpdate(
      string RequestID,
      string connectionString,
      string Tekstisisu)
    {
      try
      {
        using System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(connectionString);
        sqlConnection.Open();
        System.Data.SqlClient.SqlCommand sqlCommand = new System.Data.SqlClient.SqlCommand("UPDATE InfoSisse set Aeg=getdate(), Tekstisisu=@Tekstisisu where RequestID=@RequestID ", sqlConnection);
        sqlCommand.Parameters.Add("@RequestID", System.Data.SqlDbType.VarChar);
        sqlCommand.Parameters["@RequestID"].Value = (object) RequestID;
        sqlCommand.Parameters.Add("@Tekstisisu", System.Data.SqlDbType.Text);
        sqlCommand.Parameters["@Tekstisisu"].Value = (object) Tekstisisu;
        // ExecuteNonQuery returns the number of rows it changed. Zero means no request was
        // recorded under this ID, so the answer is kept as a new row with kind 3 and no iban
        // instead of being lost.
        if (sqlCommand.ExecuteNonQuery() == 0)
        {
          System.Console.WriteLine("EI leidnud seda rida, lisame tundmatuna");
          System.Data.SqlClient.SqlCommand sqlCommand2 = new System.Data.SqlClient.SqlCommand("INSERT INTO InfoSisse (Liik,Aeg,RequestID,Tekstisisu) values (@liik,GETDATE(),@RequestID,@Tekstisisu )", sqlConnection);
          sqlCommand2.Parameters.Add("@liik", System.Data.SqlDbType.TinyInt);
          sqlCommand2.Parameters["@liik"].Value = (object) 3;
          sqlCommand2.Parameters.Add("@RequestID", System.Data.SqlDbType.VarChar);
          sqlCommand2.Parameters["@RequestID"].Value = (object) RequestID;
          sqlCommand2.Parameters.Add("@Tekstisisu", System.Data.SqlDbType.VarChar);
          sqlCommand2.Parameters["@Tekstisisu"].Value = (object) Tekstisisu;
          sqlCommand2.ExecuteNonQuery();
        }
        sqlConnection.Close();
        return 1;
      }
      catch (System.Exception ex)
      {
        Module1.errorlog("sql update exception: " + ex.Message + "\r\nRequestID: " + RequestID + "\r\nTekstisisu: " + Tekstisisu);
        return 0;
      }
    }

    /// <summary>
    /// Takes one message from the bank's queue per call and stores its body against the request it
    /// answers. It then deletes the message and recurses until the wanted request is seen or the
    /// queue is empty. It returns 1 when requestIdToFind is matched and -1 when HTTPQuery fails. It
    /// returns -3 when the Message-Request-Id header is missing and -5 when the SQL update fails.
    /// </summary>
    internal static int readResponse2sql(
      string host,
      string truststore,
      string password,
      string SQLconnectionString,
      string requestIdToFind,
      int interatsioon)
    {
      int num;
      System.Collections.Generic.Dictionary<string, string> Parameters = null;
      string URI1 = host + "/messages/next";
      string Response = null;
      Parameters = new System.Collections.Generic.Dictionary<string, string>();
      // HTTPQuery fills Response and Parameters only on a 2xx answer. Any other result is passed
      // straight back to the caller.
      num = Module1.HTTPQuery(URI1, "GET", "", truststore, password, ref Response, ref Parameters);
      if (num != 1)
        return num;
      string ResponseID = "";
      if (!Parameters.TryGetValue("Message-Response-Id", out ResponseID))
      {
        // A missing Message-Response-Id header means the queue is empty. On the first call this
        // gives -2. Later calls return how many messages they consumed: after two unrelated
        // messages, the third call returns 2.
        return interatsioon > 1 ? interatsioon - 1 : -2;
      }
      string RequestID = "";
      if (!Parameters.TryGetValue("Message-Request-Id", out RequestID))
      {
        Module1.errorlog("readResponse2sql: Message-Request-Id not found returning -3\r\nhost: " + host + "\r\ntruststore : " + truststore + "\r\n");
        return -3;
      }
      // The answer is saved before the DELETE, so a failed save leaves the message on the server
      // for the next read rather than discarding it.
      if (Module1.SqlUpdate(RequestID, SQLconnectionString, Response) != 1)
        return -5;
      string URI2 = host + "/messages/" + ResponseID;
      // A fresh dictionary keeps headers from the GET out of the DELETE result.
      Parameters = new System.Collections.Generic.Dictionary<string, string>();
      Response = "";
      num = Module1.HTTPQuery(URI2, "DELETE", "", truststore, password, ref Response, ref Parameters);
      if (num != 1)
        return num;
      // Equals here is an ordinal, case-sensitive comparison.
      if (RequestID.Equals(requestIdToFind))
      {
        System.Console.WriteLine("Soovitud request sai vastuse");
        return 1;
      }
      // Each queued message adds one recursion level, and the counter grows by one each time.
      return Module1.readResponse2sql(host, truststore, password, SQLconnectionString, requestIdToFind, interatsioon + 1);
    }

    /// <summary>
    /// Posts the payment XML and records the bank's request ID with kind 2. It then reads queued
    /// responses until the one for this payment arrives.
    /// </summary>
    internal static int payment(
      string host,
      string truststore,
      string password,
      string SQLconnectionString,
      string xmlarve,
      string iban)
    {
      System.Collections.Generic.Dictionary<string, string> Parameters = null;
      string Response = null;
      string URI = host + "/payment";
      Parameters = new System.Collections.Generic.Dictionary<string, string>();
      // The status code is not checked here. A failed request leaves Parameters empty, so the
      // method ends at the -4 branch below.
      Module1.HTTPQuery(URI, "POST", xmlarve, truststore, password, ref Response, ref Parameters);
      string RequestID = "";
      if (!Parameters.TryGetValue("Message-Request-Id", out RequestID))
      {
        System.Console.WriteLine("Message-Request-Id not found");
        Module1.errorlog("payment: Message-Request-Id not found returning -4\r\nhost: " + host + "\r\ntruststore : " + truststore + "\r\niban: " + iban + "\r\nxmlarve: " + xmlarve);
        return -4;
      }
      // The row must exist before the responses are read, so that SqlUpdate matches it instead of
      // inserting an unknown row.
      if (Module1.SqlInsert(2, RequestID, SQLconnectionString, iban) != 1)
        return -5;
      return Module1.readResponse2sql(host, truststore, password, SQLconnectionString, RequestID, 1);
    }

    /// <summary>
    /// Asks the bank for a camt.053 statement of iban between from and to, records the request with
    /// kind 1, then reads responses until its answer is stored.
    /// </summary>
    internal static int accountStatement(
      string host,
      string truststore,
      string password,
      string SQLconnectionString,
      string from,
      string to,
      string iban)
    {
      System.Collections.Generic.Dictionary<string, string> Parameters = null;
      string Response = null;
      string URI = host + "/account-statement";
      // iban, from and to are concatenated without XML escaping. from and to must already be dates
      // in the form FrDt and ToDt accept. The message ID, creation time and daily time window with
      // a +02:00 offset are fixed.
      string Requst_POST_String = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Document xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"urn:iso:std:iso:20022:tech:xsd:camt.060.001.03\"><AcctRptgReq><GrpHdr><MsgId>123</MsgId><CreDtTm>2018-08-29T11:35:00</CreDtTm></GrpHdr><RptgReq><ReqdMsgNmId>camt.053.001.02</ReqdMsgNmId><Acct><Id><IBAN>" + iban + "</IBAN></Id></Acct><AcctOwnr><Pty/></AcctOwnr><RptgPrd><FrToDt><FrDt>" + from + "</FrDt><ToDt>" + to + "</ToDt></FrToDt><FrToTm><FrTm>00:00:00+02:00</FrTm><ToTm>23:59:59+02:00</ToTm></FrToTm><Tp>ALLL</Tp></RptgPrd></RptgReq></AcctRptgReq></Document>";
      Parameters = new System.Collections.Generic.Dictionary<string, string>();
      int num;
      if ((num = Module1.HTTPQuery(URI, "POST", Requst_POST_String, truststore, password, ref Response, ref Parameters)) != 1)
        return num;
      string RequestID = "";
      if (!Parameters.TryGetValue("Message-Request-Id", out RequestID))
      {
        Module1.errorlog("accountStatement: Message-Request-Id not found retrurn -4\r\nhost: " + host + "\r\ntruststore: " + truststore + "\r\nfrom: " + from + "\r\nto: " + to);
        return -4;
      }
      if (Module1.SqlInsert(1, RequestID, SQLconnectionString, iban) != 1)
        return -5;
      return Module1.readResponse2sql(host, truststore, password, SQLconnectionString, RequestID, 1);
    }

    /// <summary>
    /// Sends one request to the bank with the client certificate from truststore. Returns 1 on a
    /// 2xx answer, with its body in Response and its headers in Parameters; else logs and returns -1.
    /// </summary>
    internal static int HTTPQuery(
      string URI,
      string method,
      string Requst_POST_String,
      string truststore,
      string password,
      ref string Response,
      ref System.Collections.Generic.Dictionary<string, string> Parameters)
    {
      try
      {
        // Method must be set before GetRequestStream, because the request cannot be changed once
        // its body stream is open.
        System.Net.HttpWebRequest httpWebRequest = Module1.CreateWebRequest(URI);
        httpWebRequest.Method = method;
        // The PKCS#12 file is loaded again on every call and sent as the client certificate for
        // mutual TLS.
        httpWebRequest.ClientCertificates.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(truststore, password));
        httpWebRequest.ServerCertificateValidationCallback = Module1.ValidateServerCertificate;
        // GET and DELETE pass an empty string, so no body is written for them.
        if (Requst_POST_String.Length > 0)
        {
          System.IO.Stream requestStream = httpWebRequest.GetRequestStream();
          byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Requst_POST_String);
          requestStream.Write(bytes, 0, bytes.Length);
          requestStream.Close();
        }
        using System.Net.HttpWebResponse httpWebResponse = (System.Net.HttpWebResponse) httpWebRequest.GetResponse();
        int statuscode = (int) httpWebResponse.StatusCode;
        if (statuscode < 200 || statuscode > 299)
        {
          Module1.errorlog("HTTPQuery: " + method + " " + URI + ": HTTP " + statuscode);
          return -1;
        }
        // Headers are copied by key and overwrite any value already in Parameters, which callers
        // supply as a new, non-null dictionary.
        Response = new System.IO.StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
        foreach (string key in httpWebResponse.Headers.AllKeys)
          Parameters[key] = httpWebResponse.Headers[key];
        return 1;
      }
      catch (System.Exception ex)
      {
        Module1.errorlog("HTTPQuery: " + method + " " + URI + ": " + ex.Message);
        (ex as System.Net.WebException)?.Response?.Close();
        return -1;
      }
    }
}
